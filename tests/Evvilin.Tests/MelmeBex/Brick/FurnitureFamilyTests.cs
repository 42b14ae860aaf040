using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Floorplan;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Brick
{
    public class FurnitureFamilyTests
    {
        [Fact]
        public void ResolveFamilySymbol_BuildsNothingForAModelWithoutSize()
        {
            var modelo = new FurnitureItem { Clave = "mesa", Nombre = "Mesa", Ancho = 0.8, Fondo = 0, Alto = 0.75 };

            var tipo = FurnitureFamilyBuilder.ResolveFamilySymbol(new Application(), new Document(), modelo, out string nota);

            Assert.Null(tipo);
            Assert.Equal(modelo.Medidas, nota);
        }

        [Fact]
        public void ResolveFamilySymbol_WithoutTemplate_SaysWhy()
        {
            var modelo = new FurnitureItem { Clave = "cama", Nombre = "Cama", Ancho = 1.4, Fondo = 1.9, Alto = 0.5 };
            var app = new Application { FamilyTemplatePath = Path.Combine(Path.GetTempPath(), "sin-plantillas-" + System.Guid.NewGuid()) };

            Assert.Null(FurnitureFamilyBuilder.ResolveFamilySymbol(app, new Document(), modelo, out string nota));
            Assert.Contains(app.FamilyTemplatePath, nota);
        }

        [Fact]
        public void ParseBuiltInCategory_ReadsTheName_ElseFurniture()
        {
            Assert.Equal(BuiltInCategory.OST_GenericModel, FurnitureFamilyBuilder.ParseBuiltInCategory("OST_GenericModel"));
            Assert.Equal(BuiltInCategory.OST_Furniture, FurnitureFamilyBuilder.ParseBuiltInCategory("sillas"));
            Assert.Equal(BuiltInCategory.OST_Furniture, FurnitureFamilyBuilder.ParseBuiltInCategory(null));
        }
    }
}
