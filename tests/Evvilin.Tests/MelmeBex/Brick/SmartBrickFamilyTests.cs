/*
 * Tests how brick families for the wall catalogue are found or built. LoadFamilySymbol hands back
 * a symbol already in the document when its family has the name BuildFamilyName gives for the
 * type. When no family template can be found, it returns null and its message names the template
 * folder. The catalogue's family names are checked to be distinct and free of prefixes.
 * FindTemplatePath's choice among template files is checked in a temporary folder, which is
 * deleted afterwards.
 */
using System.IO;
using System.Linq;
using Addin.BrickPlacement;
using App.BrickEdges;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using MelmeBex.Models.SmartBrick;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Brick
{
    public class SmartBrickFamilyTests
    {
        [Fact]
        public void LoadFamilySymbol_CatalogueBrickAlreadyInProject_IsReused()
        {
            var tipo = CatalogoLadrilloMuro.Tipos.First();
            var doc = new Document();
            // The family gets exactly the name BuildFamilyName gives this type, so the lookup
            // matches it and returns the existing symbol with an empty message instead of building
            // a new family.
            var familia = doc.Add(new Family { Name = BrickFamilyFactory.BuildFamilyName(tipo) });
            var simbolo = doc.Add(new FamilySymbol { Name = "Estándar", Family = familia });

            var hallado = BrickFamilyFactory.LoadFamilySymbol(new Application(), doc, tipo, out string msg);

            Assert.Same(simbolo, hallado);
            Assert.Equal(string.Empty, msg);
        }

        [Fact]
        public void CatalogueFamilyNames_AreDistinct_AndNoneIsAPrefixOfAnother()
        {
            var nombres = CatalogoLadrilloMuro.Tipos.Select(BrickFamilyFactory.BuildFamilyName).ToList();
            Assert.Equal(nombres.Count, nombres.Distinct().Count());
            // Being distinct is not enough: no name may begin with another whole name, such as a
            // name followed by the same name with a suffix.
            Assert.DoesNotContain(nombres, a => nombres.Any(b => b != a && b.StartsWith(a)));
        }

        [Fact]
        public void LoadFamilySymbol_WithoutTemplate_ReportsWhy()
        {
            var tipo = CatalogoLadrilloMuro.Tipos.First();
            // The template folder is a fresh path that is never created, so no template exists;
            // the message must contain that folder path.
            var app = new Application { FamilyTemplatePath = Path.Combine(Path.GetTempPath(), "sin-plantillas-" + System.Guid.NewGuid()) };

            Assert.Null(BrickFamilyFactory.LoadFamilySymbol(app, new Document(), tipo, out string msg));
            Assert.Contains(app.FamilyTemplatePath, msg);
        }

        [Fact]
        public void FindTemplatePath_PrefersMetricGenericModel_OverHostedOnes()
        {
            string carpeta = Path.Combine(Path.GetTempPath(), "plantillas-" + System.Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(carpeta, "English"));
            // An English subfolder holds four files: a generic model without the metric prefix,
            // the metric generic model, a wall-based metric generic model and a metric door. Only
            // the plain metric generic model should come back, with a null error.
            foreach (var n in new[] { "Generic Model.rft", "Metric Generic Model.rft", "Metric Generic Model wall based.rft", "Metric Door.rft" })
                File.WriteAllText(Path.Combine(carpeta, "English", n), "");
            try
            {
                string ruta = VoidFamilyFactory.FindTemplatePath(new Application { FamilyTemplatePath = carpeta }, out string error);
                Assert.Null(error);
                Assert.Equal("Metric Generic Model.rft", Path.GetFileName(ruta));
            }
            finally { Directory.Delete(carpeta, true); }
        }
    }
}
