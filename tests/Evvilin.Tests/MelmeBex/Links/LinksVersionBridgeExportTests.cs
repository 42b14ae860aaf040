/*
 * Exercises the version bridge end to end with one level and one grid. PuenteExportador builds a
 * package from the source document, and PaqueteIO writes it to a temporary file and reads it back.
 * PuenteImportador then rebuilds the package in an empty document. The checks cover the stored
 * source version, the import counts, and the names and elevation of the recreated elements.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Commands.PuenteVersiones;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Links
{
    /// <summary>The version bridge end to end: a model exported to a package file (PuenteExportador, PaqueteIO) and rebuilt in an empty document (PuenteImportador).</summary>
    public class LinksVersionBridgeExportTests
    {
        [Fact]
        public void Version_bridge_exports_levels_and_grids_to_a_package_and_rebuilds_them_in_another_document()
        {
            var origen = new Document { Title = "Origen", PathName = Path.Combine(Path.GetTempPath(), "puente-origen.rvt") };
            var nivel = origen.Add(new Level { Name = "Nivel 2", Elevation = 3.5 });
            origen.Add(new Grid { Name = "A", Curve = Line.CreateBound(new XYZ(0, 0, 0), new XYZ(10, 0, 0)) });

            // The version string given here is stored in the package and read back as
            // VersionOrigen.
            PaqueteModelo paquete = PuenteExportador.Exportar(origen, "2025", definiciones: false);
            // A GUID name with the package extension keeps parallel runs from sharing a file; the
            // finally block deletes it.
            string ruta = Path.Combine(Path.GetTempPath(), "puente-" + System.Guid.NewGuid().ToString("N") + PaqueteIO.Extension);
            try
            {
                PaqueteIO.Guardar(paquete, ruta);
                PaqueteModelo leido = PaqueteIO.Leer(ruta);
                Assert.Equal("2025", leido.VersionOrigen);

                var destino = new Document { Title = "Destino" };
                var resultado = new PuenteImportador(destino, new Autodesk.Revit.ApplicationServices.Application(), leido, null).Ejecutar();

                // One level and one grid went in, so the import reports one of each.
                Assert.Equal(1, resultado.Niveles);
                Assert.Equal(1, resultado.Ejes);
                var nuevo = new FilteredElementCollector(destino).OfClass(typeof(Level)).Cast<Level>().Single();
                Assert.Equal("Nivel 2", nuevo.Name);
                // Elevation is compared to six decimals, which allows for rounding in the saved
                // package.
                Assert.Equal(nivel.Elevation, nuevo.Elevation, 6);
                var eje = new FilteredElementCollector(destino).OfClass(typeof(Grid)).Cast<Grid>().Single();
                Assert.Equal("A", eje.Name);
            }
            finally { File.Delete(ruta); }
        }
    }
}
