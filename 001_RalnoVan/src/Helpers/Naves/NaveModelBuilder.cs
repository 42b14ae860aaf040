/*
 * The shed actions of the window that work on what is already modelled: deleting every shed piece,
 * and the takeoff (metrado) of the pieces by type — count, length and weight, read from the DRAW_*
 * parameters NaveWriter wrote on them.
 */
using System;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RalnoVan.Helpers.Naves
{
    public sealed class NaveModelBuilder
    {
        private readonly UIApplication _app;

        public NaveModelBuilder(UIApplication app) { _app = app; }

        private Document? Doc => _app.ActiveUIDocument?.Document;

        public void EliminarNaves()
        {
            var doc = Doc;
            if (doc == null) return;
            int n;
            using (var t = new Transaction(doc, "Eliminar naves"))
            {
                t.Start();
                n = NaveWriter.Eliminar(doc);
                t.Commit();
            }
            Log.Info($"Naves: {n} piezas eliminadas");
        }

        public void GenerarMetrado()
        {
            var doc = Doc;
            if (doc == null) return;
            string texto = Metrado(doc);
            Log.Info("Naves metrado:\n" + texto);
            RalnoVan.UI.Views.EvvilinDialog.Show("Evvilin", texto);
        }

        /// <summary>One line per piece type: count, length in metres and weight in kilograms; empty when no shed piece exists.</summary>
        public static string Metrado(Document doc)
        {
            var sb = new StringBuilder();
            foreach (var g in NaveWriter.PiezasExistentes(doc)
                         .GroupBy(ds => ds.LookupParameter("DRAW_TIPO")?.AsString() ?? ds.Name)
                         .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                double m = g.Sum(ds => ds.LookupParameter("DRAW_LONGITUD")?.AsDouble() ?? 0) * 0.3048;
                double kg = g.Sum(ds => ds.LookupParameter("DRAW_PESO")?.AsDouble() ?? 0);
                sb.AppendLine($"{g.Key,-22} {g.Count(),5}   {m,9:N2} m  {kg,10:N1} kg");
            }
            return sb.ToString().TrimEnd();
        }
    }
}
