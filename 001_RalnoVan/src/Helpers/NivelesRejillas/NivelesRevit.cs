/*
 * The model side of the levels window: reads the levels (elevations in metres), counts what
 * stands on a level, counts the plan views still missing, and applies a plan of changes (delete,
 * rename and move, create) in one transaction, then creates the chosen plan views of each level of
 * the discipline that lacks them, marked with the discipline's view code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers.NivelesRejillas
{
    /// <summary>Qué vistas crear por nivel y para qué disciplina.</summary>
    public sealed class OpcionesVistas
    {
        /// <summary>Código de la disciplina de vista de Revit; 0 deja la de la plantilla.</summary>
        public int CodigoDisciplina { get; set; }
        /// <summary>¿El nombre de nivel es de la disciplina? Solo sus niveles reciben vistas.</summary>
        public Func<string, bool> EsDeLaDisciplina { get; set; } = _ => true;
        public List<VistaNivel> Tipos { get; } = new List<VistaNivel>();
        public List<long> NivelesExistentes { get; } = new List<long>();
    }

    public sealed class ResultadoNiveles
    {
        public bool Guardado { get; set; }
        public int Creados { get; set; }
        public int Modificados { get; set; }
        public int Eliminados { get; set; }
        public int Vistas { get; set; }
        public List<string> Avisos { get; } = new List<string>();
    }

    public static class NivelesRevit
    {
        private const double PiesPorMetro = 1 / 0.3048;

        public static List<NivelDelModelo> Leer(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .Select(n => new NivelDelModelo(n.Id.Value, n.Name, n.Elevation / PiesPorMetro))
                .OrderBy(n => n.Cota)
                .ToList();

        /// <summary>Elementos del modelo asociados al nivel (sin contar las vistas).</summary>
        public static int ElementosEnNivel(Document doc, long id)
        {
            var nivel = new ElementId(id);
            return new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .Count(e => e.LevelId == nivel && !(e is View) && !(e is Level));
        }

        /// <summary>Pares nivel/tipo de vista que aún no tienen vista.</summary>
        public static int VistasPorCrear(Document doc, IEnumerable<long> niveles, IEnumerable<VistaNivel> tipos)
        {
            var lista = tipos.ToList();
            return niveles.Sum(id => lista.Count(t => !TieneVista(doc, new ElementId(id), t)));
        }

        private static ViewType TipoDeVista(VistaNivel t) => t switch
        {
            VistaNivel.TechoReflejado => ViewType.CeilingPlan,
            VistaNivel.Estructural => ViewType.EngineeringPlan,
            VistaNivel.Area => ViewType.AreaPlan,
            _ => ViewType.FloorPlan
        };

        private static ViewFamily FamiliaDeVista(VistaNivel t) => t switch
        {
            VistaNivel.TechoReflejado => ViewFamily.CeilingPlan,
            VistaNivel.Estructural => ViewFamily.StructuralPlan,
            VistaNivel.Area => ViewFamily.AreaPlan,
            _ => ViewFamily.FloorPlan
        };

        private static bool TieneVista(Document doc, ElementId nivel, VistaNivel t) =>
            new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Any(v => !v.IsTemplate && v.GenLevel?.Id == nivel && v.ViewType == TipoDeVista(t));

        public static ResultadoNiveles Aplicar(Document doc, CambiosNiveles cambios, OpcionesVistas opciones)
        {
            var r = new ResultadoNiveles();
            using var tx = new Transaction(doc, "Crear niveles");
            tx.Start();

            foreach (long id in cambios.Eliminados)
            {
                try { if (doc.Delete(new ElementId(id)).Count > 0) r.Eliminados++; }
                catch (Exception ex) { r.Avisos.Add(id + ": " + ex.Message); }
            }

            // Los renombrados se apartan antes, para que dos niveles puedan intercambiar nombre.
            var modificados = cambios.Modificados
                .Select(p => (Plano: p, Nivel: doc.GetElement(new ElementId(p.Id!.Value)) as Level))
                .Where(m => m.Nivel != null).ToList();
            foreach (var m in modificados.Where(m => m.Plano.Renombra))
                m.Nivel!.Name = m.Nivel.Name + " (" + m.Nivel.Id.Value + ")";

            var niveles = new List<Level>();
            foreach (var (plano, nivel) in modificados)
            {
                try
                {
                    nivel!.Elevation = plano.Cota * PiesPorMetro;
                    nivel.Name = plano.Nombre.Trim();
                    r.Modificados++;
                }
                catch (Exception ex) { r.Avisos.Add(plano.Nombre + ": " + ex.Message); }
            }

            foreach (var plano in cambios.Nuevos)
            {
                try
                {
                    var nivel = Level.Create(doc, plano.Cota * PiesPorMetro);
                    nivel.Name = plano.Nombre.Trim();
                    niveles.Add(nivel);
                    r.Creados++;
                }
                catch (Exception ex) { r.Avisos.Add(plano.Nombre + ": " + ex.Message); }
            }

            niveles.AddRange(opciones.NivelesExistentes
                .Select(id => doc.GetElement(new ElementId(id)) as Level).Where(n => n != null)!);
            foreach (var nivel in niveles.Where(n => opciones.EsDeLaDisciplina(n.Name)))
                foreach (var tipo in opciones.Tipos)
                {
                    if (TieneVista(doc, nivel.Id, tipo)) continue;
                    var vista = CrearVista(doc, nivel, tipo);
                    if (vista == null)
                    {
                        r.Avisos.Add(nivel.Name + ": " + tipo);
                        continue;
                    }
                    if (opciones.CodigoDisciplina != 0) vista.Discipline = (ViewDiscipline)opciones.CodigoDisciplina;
                    r.Vistas++;
                }

            r.Guardado = CierreDeTransaccion.Cerrar(tx, "NivelesRevit.Aplicar");
            return r;
        }

        /// <summary>Vista en planta del tipo pedido; null si el modelo no tiene tipo de vista o esquema de áreas.</summary>
        private static ViewPlan? CrearVista(Document doc, Level nivel, VistaNivel tipo)
        {
            if (tipo == VistaNivel.Area)
            {
                var esquema = new FilteredElementCollector(doc).OfClass(typeof(AreaScheme)).FirstElement();
                return esquema == null ? null : ViewPlan.CreateAreaPlan(doc, esquema.Id, nivel.Id);
            }
            var familia = FamiliaDeVista(tipo);
            var tipoVista = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == familia);
            return tipoVista == null ? null : ViewPlan.Create(doc, tipoVista.Id, nivel.Id);
        }
    }
}
