/*
 * Progress map of the reinforcement: each structural element of the chosen categories, in the
 * active view or the whole model, is SinArmar when it hosts no reinforcement, Completo when it
 * hosts what its kind needs (columns and beams: longitudinal bars and stirrups; footings, walls
 * and slabs: any bars, area or path reinforcement) and Parcial otherwise. Rows count the states
 * per category. Pintar colours the elements by state; Limpiar removes those colours.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Core.Coloreado;

namespace RalnoVan.Helpers
{
    public enum AlcanceAvance
    {
        Vista,
        Modelo
    }

    public enum EstadoAvance
    {
        SinArmar,
        Parcial,
        Completo
    }

    /// <summary>Qué elementos entran en el análisis.</summary>
    public sealed class OpcionesAvance
    {
        public AlcanceAvance Alcance { get; set; }
        public bool Columnas { get; set; }
        public bool Vigas { get; set; }
        public bool Cimentaciones { get; set; }
        public bool Muros { get; set; }
        public bool Losas { get; set; }
    }

    /// <summary>Una fila de la tabla: los estados de un grupo (categoría).</summary>
    public sealed class FilaAvance
    {
        public string Grupo { get; set; } = string.Empty;
        public int SinArmar { get; set; }
        public int Parcial { get; set; }
        public int Completo { get; set; }
        public int Total => SinArmar + Parcial + Completo;
        public double Porcentaje => Total == 0 ? 0 : 100.0 * Completo / Total;
    }

    public sealed class ResultadoAvance
    {
        public List<FilaAvance> Filas { get; } = new List<FilaAvance>();
        public Dictionary<ElementId, EstadoAvance> Estados { get; } = new Dictionary<ElementId, EstadoAvance>();
        public int Completos => Filas.Sum(f => f.Completo);
        public int Parciales => Filas.Sum(f => f.Parcial);
        public int SinArmar => Filas.Sum(f => f.SinArmar);
        public int Total => Filas.Sum(f => f.Total);
        public double PorcentajeGlobal => Total == 0 ? 0 : 100.0 * Completos / Total;
    }

    /// <summary>Calcula, pinta y limpia el mapa de avance del armado.</summary>
    public sealed class ServicioMapaAvance
    {
        private readonly Document _doc;

        public ServicioMapaAvance(Document doc) { _doc = doc; }

        public ResultadoAvance Calcular(OpcionesAvance opciones)
        {
            var categorias = new List<BuiltInCategory>();
            if (opciones.Columnas) categorias.Add(BuiltInCategory.OST_StructuralColumns);
            if (opciones.Vigas) categorias.Add(BuiltInCategory.OST_StructuralFraming);
            if (opciones.Cimentaciones) categorias.Add(BuiltInCategory.OST_StructuralFoundation);
            if (opciones.Muros) categorias.Add(BuiltInCategory.OST_Walls);
            if (opciones.Losas) categorias.Add(BuiltInCategory.OST_Floors);

            var r = new ResultadoAvance();
            foreach (var cat in categorias)
            {
                var col = opciones.Alcance == AlcanceAvance.Vista && _doc.ActiveView != null
                    ? new FilteredElementCollector(_doc, _doc.ActiveView.Id)
                    : new FilteredElementCollector(_doc);
                var elementos = col.OfCategory(cat).WhereElementIsNotElementType().ToElements();
                if (elementos.Count == 0) continue;

                var fila = new FilaAvance { Grupo = elementos[0].Category?.Name ?? cat.ToString() };
                foreach (var e in elementos)
                {
                    var estado = Estado(e, cat);
                    r.Estados[e.Id] = estado;
                    if (estado == EstadoAvance.Completo) fila.Completo++;
                    else if (estado == EstadoAvance.Parcial) fila.Parcial++;
                    else fila.SinArmar++;
                }
                r.Filas.Add(fila);
            }
            return r;
        }

        /// <summary>Estado de armado de un elemento según el refuerzo que aloja.</summary>
        public static EstadoAvance Estado(Element e, BuiltInCategory cat)
        {
            var host = RebarHostData.GetRebarHostData(e);
            if (host == null) return EstadoAvance.SinArmar;
            var barras = host.GetRebarsInHost();
            bool otros = host.GetAreaReinforcementsInHost().Count > 0 || host.GetPathReinforcementsInHost().Count > 0;
            if (barras.Count == 0 && !otros) return EstadoAvance.SinArmar;

            // Columnas y vigas: hacen falta barras longitudinales y estribos.
            if (cat == BuiltInCategory.OST_StructuralColumns || cat == BuiltInCategory.OST_StructuralFraming)
            {
                bool longitudinal = barras.Any(b => b.Style == RebarStyle.Standard);
                bool estribos = barras.Any(b => b.Style == RebarStyle.StirrupTie);
                return longitudinal && estribos ? EstadoAvance.Completo : EstadoAvance.Parcial;
            }
            return EstadoAvance.Completo;
        }

        /// <summary>Verde completo, ámbar parcial, rojo sin armar; devuelve cuántos pintó.</summary>
        public int Pintar(View vista, ResultadoAvance resultado, bool soloPendientes)
        {
            if (vista == null || !vista.AreGraphicsOverridesAllowed()) return 0;
            var solido = Coloreador.Solido(_doc);
            int n = 0;
            foreach (var par in resultado.Estados)
            {
                if (soloPendientes && par.Value == EstadoAvance.Completo) continue;
                var color = par.Value == EstadoAvance.Completo ? ((byte)40, (byte)170, (byte)70)
                    : par.Value == EstadoAvance.Parcial ? ((byte)240, (byte)170, (byte)20)
                    : ((byte)220, (byte)40, (byte)40);
                var ogs = Coloreador.Sustitucion(color, solido, false);
                vista.SetElementOverrides(par.Key, ogs);
                n++;
            }
            return n;
        }

        /// <summary>Quita las sustituciones de los elementos dados; devuelve cuántos.</summary>
        public int Limpiar(View vista, IEnumerable<ElementId> ids)
        {
            if (vista == null || !vista.AreGraphicsOverridesAllowed()) return 0;
            int n = 0;
            foreach (var id in ids)
            {
                vista.SetElementOverrides(id, new OverrideGraphicSettings());
                n++;
            }
            return n;
        }
    }
}
