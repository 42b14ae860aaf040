/*
 * Tests two parts of the costs take-off. RevitCostExtractor turns a concrete column's material
 * volume into a budget line with its level. CodeMapper picks a budget code from an element's floor
 * type and material. The code-mapping test points XDG_CONFIG_HOME at a fresh temp folder and
 * restores it afterwards, so its rules are read from that folder and not from the machine's own.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelmeBex.Models.Costos;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Quantities
{
    // The costs window's take-off from the model (RevitCostExtractor): the budget lines' quantities come
    // from the concrete, steel and masonry services over the model's elements.
    public class CostTakeoffTests
    {
        [Fact]
        public void ConcreteColumnBecomesABudgetLineWithItsVolume()
        {
            // Model gives the document, its level and a concrete material whose id keys the
            // column's volume.
            var (doc, level, concreto) = TakeoffTests.Model();
            var col = doc.Add(new FamilyInstance { Name = "C-1", LevelId = level.Id, StructuralMaterialType = StructuralMaterialType.Concrete,
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralColumns) } });
            // The volume is stored per material id in model units through M3. The extractor has to
            // convert it back to 0.27 m³.
            col.MaterialVolumes[concreto.Id] = 0.27 * TakeoffTests.M3;

            var lineas = new Budgeting.RevitCostExtractor(doc).ExtractElements();

            // Lines carry the element id as an int, so the column's id value is cast to match it.
            // Assert.Single fails if the column yields no line or more than one.
            var linea = Assert.Single(lineas.Where(l => l.ElementId == (int)col.Id.Value));
            // Rounding to 6 decimals absorbs the floating error of the unit round trip.
            Assert.Equal(0.27m, decimal.Round(linea.Volumen, 6));
            Assert.Equal("PISO 1", linea.Nivel);
        }

        [Fact]
        public void SmoothCementFloorTakesTheSmoothFloorCode()
        {
            // The code rules live under the user's application data folder, pointed here at a temp folder.
            string raiz = Path.Combine(Path.GetTempPath(), "evvilin-reglas-" + Guid.NewGuid().ToString("N"));
            // Saves the variable's value, which may be null, so the finally block can put it back.
            string antes = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", raiz);
            try
            {
                var mapeo = new Budgeting.CodeMapper();
                var piso = new ElementoRevit { CategoriaSimple = "Piso", TipoFamilia = "Piso de cemento liso", Material = "Cemento" };

                // The smooth-cement type name changes the code to 2.08.02. A floor with only
                // concrete material gets 2.08.01. Both calls pass the same "0.00" argument.
                Assert.Equal("2.08.02", mapeo.ResolveCode(piso, "0.00"));
                Assert.Equal("2.08.01", mapeo.ResolveCode(new ElementoRevit { CategoriaSimple = "Piso", Material = "Concreto" }, "0.00"));
            }
            finally
            {
                // Restores the variable before deleting the folder, so later tests never see a
                // path that no longer exists.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", antes);
                if (Directory.Exists(raiz)) Directory.Delete(raiz, true);
            }
        }
    }
}
