using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Core;

namespace Evvilin.Tests.Structural
{
    /// <summary>Stand-in model pieces (feet) for the structural jobs, and the hub as the command sets it up.</summary>
    internal sealed class Modelo
    {
        public readonly Document Doc = new Document { Title = "Estructura" };
        public readonly UIApplication UiApp;

        public Modelo()
        {
            UiApp = new UIApplication(new Application()) { ActiveUIDocument = new UIDocument(Doc) };
        }

        public StructuralServiceHub Hub()
        {
            StructuralServiceHub.Reset();
            var hub = StructuralServiceHub.Instance;
            hub.Initialize(UiApp);
            return hub;
        }

        public Level Nivel(string nombre, double cota) => Doc.Add(new Level { Name = nombre, Elevation = cota });

        private static BoundingBoxXYZ Caja(double x0, double y0, double z0, double x1, double y1, double z1) =>
            new BoundingBoxXYZ { Min = new XYZ(x0, y0, z0), Max = new XYZ(x1, y1, z1) };

        private T Poner<T>(T e, BuiltInCategory cat, BoundingBoxXYZ caja, Level nivel) where T : Element
        {
            Doc.Add(e);
            e.Category = new Category { Id = new ElementId(cat), Name = cat.ToString() };
            e.BoundingBox = caja;
            if (nivel != null) e.LevelId = nivel.Id;
            return e;
        }

        /// <summary>A square column (1 ft unless given) centred on (x, y) from z0 to z1, placed at its base.</summary>
        public FamilyInstance Columna(double x, double y, double z0, double z1, Level nivel = null, double lado = 1)
        {
            var c = Poner(new FamilyInstance { Name = "C", StructuralType = StructuralType.Column }, BuiltInCategory.OST_StructuralColumns,
                Caja(x - lado / 2, y - lado / 2, z0, x + lado / 2, y + lado / 2, z1), nivel);
            c.Location = new LocationPoint(new XYZ(x, y, z0));
            return c;
        }

        /// <summary>A beam along a line, 1 ft wide and deep, hanging below the line's height.</summary>
        public FamilyInstance Viga(XYZ a, XYZ b, Level nivel = null)
        {
            var v = Poner(new FamilyInstance { Name = "V", StructuralType = StructuralType.Beam }, BuiltInCategory.OST_StructuralFraming,
                Caja(System.Math.Min(a.X, b.X), System.Math.Min(a.Y, b.Y) - 0.5, a.Z - 1, System.Math.Max(a.X, b.X), System.Math.Max(a.Y, b.Y) + 0.5, a.Z), nivel);
            v.Location = new LocationCurve(Line.CreateBound(a, b));
            return v;
        }

        /// <summary>A box footing of the given plan size and height (feet) centred on (x, y), top at z.</summary>
        public FamilyInstance Zapata(double x, double y, double largo, double ancho, double alto, double z = 0, Level nivel = null)
        {
            var f = Poner(new FamilyInstance { Name = "Z", StructuralType = StructuralType.Footing }, BuiltInCategory.OST_StructuralFoundation,
                Caja(x - largo / 2, y - ancho / 2, z - alto, x + largo / 2, y + ancho / 2, z), nivel);
            f.Location = new LocationPoint(new XYZ(x, y, z));
            return f;
        }

        public RebarBarType Barra(double diametroMm) =>
            Doc.Add(new RebarBarType { Name = diametroMm + " mm", BarNominalDiameter = diametroMm / 304.8, BarModelDiameter = diametroMm / 304.8 });
    }
}
