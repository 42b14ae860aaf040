/*
 * Checks QuantityStore, which keeps contract lines per model file. MergeItems writes
 * PartidaContrato items for a model under a module and returns how many it took; DeleteItems
 * removes that model's lines; GetFilePath gives each model its file. A random model name keeps
 * runs apart, and the finally block deletes whatever the test wrote.
 */
using System;
using Annotations;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Core
{
    // The model's contract lines (QuantityStore), which the quantity and cost commands publish.
    public class ContractLinesTests
    {
        [Fact]
        public void MergeCountsEveryValidLineAndSkipsNullsAndNonPositiveIds()
        {
            string modelo = "contrato-" + Guid.NewGuid().ToString("N") + ".rvt";
            try
            {
                // Of the four entries, the null and the one with id 0 are skipped, and the two
                // with id 5 both count.
                int escritas = QuantityStore.MergeItems(modelo, new[]
                {
                    new PartidaContrato { ElementId = 5, Codigo = "01.01" },
                    null,
                    new PartidaContrato { ElementId = 0, Codigo = "01.02" },
                    new PartidaContrato { ElementId = 5, Codigo = "01.03" },
                }, QuantityStore.ModuloCuantificacion);

                // The repeated id counts twice though it leaves one line.
                Assert.Equal(2, escritas);
                // A null list writes nothing and returns 0.
                Assert.Equal(0, QuantityStore.MergeItems(modelo, null, QuantityStore.ModuloCuantificacion));
            }
            finally
            {
                QuantityStore.DeleteItems(modelo);
            }
        }

        [Fact]
        public void TwoModelsInOneLongFolderKeepTheirOwnFiles()
        {
            // Even with a long folder path full of spaces and digits, the two model names must map
            // to distinct files.
            string carpeta = "/proyectos/Edificio Multifamiliar Los Olivos/Modelos Revit 2024/";
            Assert.NotEqual(QuantityStore.GetFilePath(carpeta + "Arquitectura.rvt"), QuantityStore.GetFilePath(carpeta + "Estructuras.rvt"));
        }
    }
}
