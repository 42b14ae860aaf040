/*
 * Finds how the current project's levels and grids differ from those in a Revit link.
 * CollectLinkClearances resolves the link instance, its document and its total transform. It then
 * hands both documents, the transform and one shared result list to CompararNiveles and
 * CompararEjes, which fill that list in turn. The list is sorted before it is returned. Each
 * LinkedClearanceItem row formats its elevations and status as text and says whether it can be
 * fixed, while ImportSummary accumulates counts and error messages from fixing.
 */
using App.Text;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace App.Layout
{
    /// <summary>
    /// Diferencia entre un nivel (o eje) del proyecto actual y su equivalente
    /// en un vínculo de Revit: existe en uno y no en otro, o tienen el mismo
    /// nombre pero distinta altura.
    /// </summary>
    public sealed class LinkedClearanceItem
    {
        #region Fields / Properties
        public ElementKind Tipo { get; set; }
        public string Nombre { get; set; } = StringTable.GetString56();
        public MatchStatus Estado { get; set; }
        /// <summary>Id del equivalente en el documento actual.</summary>
        public ElementId IdAqui { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Null when no elevation is recorded for that side; the text properties below then fall
        /// back to other strings.
        /// </summary>
        public double? CotaVinculo { get; set; }
        public double? CotaAqui { get; set; }
        /// <summary>
        /// VinculoTexto uses the presence of this curve to show that a linked grid exists, since it
        /// has no elevation to display.
        /// </summary>
        public Curve CurvaVinculo { get; set; }
        #endregion



        #region Methods / Functions
        public string TipoTexto
        {
            // Any kind other than Nivel gets the grid label.
            get { return Tipo == ElementKind.Nivel ? SelreTix.Localization.Lang.Get(StringTable.CachedString751()) : SelreTix.Localization.Lang.Get(StringTable.CachedString750()); }
        }

        public string EstadoTexto
        {
            get
            {
                switch (Estado)
                {
                    case MatchStatus.Igual: return SelreTix.Localization.Lang.Get(StringTable.CachedString752());
                    case MatchStatus.Difiere: return SelreTix.Localization.Lang.Get(StringTable.CachedString753());
                    case MatchStatus.Falta: return SelreTix.Localization.Lang.Get(StringTable.CachedString754());
                    // Any status outside the three named ones gets a generic label.
                    default: return SelreTix.Localization.Lang.Get(StringTable.CachedString755());
                }
            }
        }

        public string VinculoTexto
        {
            get
            {
                // An elevation, when present, is shown with the shared number format and suffix.
                // Otherwise a grid with a linked curve shows a presence marker, and everything
                // else shows the fallback string.
                if (CotaVinculo.HasValue)
                    return CotaVinculo.Value.ToString(StringTable.CachedString757(), CultureInfo.CurrentCulture) + StringTable.CachedString665();
                if (Tipo == ElementKind.Eje && CurvaVinculo != null)
                    return StringTable.CachedString756();
                return StringTable.GetString268();
            }
        }

        /// <summary>
        /// Same format as VinculoTexto, but a valid IdAqui, rather than a curve, marks the local
        /// element as present for levels and grids alike.
        /// </summary>
        public string AquiTexto => CotaAqui.HasValue
            ? CotaAqui.Value.ToString(StringTable.CachedString757(), CultureInfo.CurrentCulture) + StringTable.CachedString665()
            : (IdAqui != ElementId.InvalidElementId ? StringTable.CachedString756() : StringTable.GetString268());

        public string DiferenciaTexto
        {
            get
            {
                // Returns the default string when either side lacks an elevation, such as an item
                // missing here or in the link.
                if (!CotaVinculo.HasValue || !CotaAqui.HasValue) return StringTable.GetString56();
                // A positive result means the local element sits higher. Only d >= 0 gets a
                // prefix, because ToString already writes the minus sign: CotaAqui 3.0 and
                // CotaVinculo 3.2 give d = -0.2, which is shown with its own sign, and d = 0 also
                // gets the prefix.
                double d = CotaAqui.Value - CotaVinculo.Value;
                return (d >= 0 ? StringTable.GetString284() : StringTable.GetString56()) + d.ToString(StringTable.CachedString757(), CultureInfo.CurrentCulture) + StringTable.CachedString665();
            }
        }

        /// <summary>Puede crearse/moverse aquí: falta del todo, o existe con otra
        /// altura (solo los niveles se mueven).</summary>
        public bool SePuedeArreglar => Estado == MatchStatus.Falta ||
                                       (Estado == MatchStatus.Difiere &&
                                        Tipo == ElementKind.Nivel);
        #endregion
    }


    /// <summary>
    /// Vínculo de Revit (RevitLinkInstance) presente en el proyecto actual.
    /// </summary>
    public sealed class ElementChoice
    {
        #region Fields / Properties
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Nombre { get; set; } = StringTable.GetString56();
        #endregion



        #region Methods / Functions
        /// <summary>
        /// Returns the name, so anything that displays the object through ToString shows the link's
        /// name.
        /// </summary>
        public override string ToString() => this.Nombre;
        #endregion
    }


    /// <summary>
    /// Resultado de arreglar (crear/mover) niveles.
    /// </summary>
    public sealed class ImportSummary
    {
        #region Fields / Properties
        public int NivelesCreados { get; set; } = 0;
        public int NivelesAjustados { get; set; } = 0;
        public int EjesCreados { get; set; } = 0;
        public int Fallidos { get; set; } = 0;
        /// <summary>
        /// Get-only and created with the object, so it is never null and callers add messages to
        /// it.
        /// </summary>
        public List<string> Errores { get; } = new List<string>();
        #endregion
    }


    /// <summary>
    /// Compara los niveles (y ejes) del documento actual contra un
    /// vínculo de Revit, por nombre (insensible a mayúsculas).
    /// </summary>
    public static partial class LinkClearanceCollector
    {
        #region Fields / Properties
        private const string MODULO = "SelreTix";
        private const double TOLERANCIA_M = 0.001;
        #endregion



        #region Methods / Functions
        /// <summary>Diferencias de niveles y ejes entre el proyecto actual y el vínculo, ordenadas.</summary>
        public static List<LinkedClearanceItem> CollectLinkClearances(Document doc, ElementId idVinculo)
        {
            List<LinkedClearanceItem> dif = new List<LinkedClearanceItem>();
            // Every failure path returns the empty list instead of throwing: no document, an id
            // that is not a link instance, or a link whose document is not loaded.
            if (doc == null) return dif;

            RevitLinkInstance vinculo = doc.GetElement(idVinculo) as RevitLinkInstance;
            if (vinculo == null) return dif;
            Document act = vinculo.GetLinkDocument();
            if (act == null) return dif;

            // The total transform of the instance is passed to both comparisons so linked geometry
            // can be related to the host's coordinates.
            Transform t = vinculo.GetTotalTransform();

            // Both comparisons append to the same list, so levels and grids are mixed until the
            // sort below.
            CompararNiveles(doc, act, t, dif);
            CompararEjes(doc, act, t, dif);

            // Sorts by the numeric value of the kind, then of the status, then by name in
            // current-culture order, so rows of one kind and status stay grouped.
            return dif.OrderBy(n => (int)n.Tipo).ThenBy(n => (int)n.Estado).ThenBy(n => n.Nombre, System.StringComparer.CurrentCulture).ToList();
        }

        /// <summary>
        /// Trae del vínculo lo elegido: crea los niveles y ejes que faltan aquí, con su nombre, y
        /// lleva a su cota los niveles que difieren. Cada fallo queda contado con su mensaje.
        /// </summary>
        public static ImportSummary ApplyLinkClearances(Document doc, IEnumerable<LinkedClearanceItem> elegidos)
        {
            var resumen = new ImportSummary();
            foreach (LinkedClearanceItem item in elegidos ?? Enumerable.Empty<LinkedClearanceItem>())
            {
                try
                {
                    if (item.Tipo == ElementKind.Nivel && item.CotaVinculo.HasValue && item.Estado == MatchStatus.Falta)
                    {
                        Level.Create(doc, Pies(item.CotaVinculo.Value)).Name = item.Nombre;
                        resumen.NivelesCreados++;
                    }
                    else if (item.Tipo == ElementKind.Nivel && item.CotaVinculo.HasValue && item.Estado == MatchStatus.Difiere && doc.GetElement(item.IdAqui) is Level nivel)
                    {
                        nivel.Elevation = Pies(item.CotaVinculo.Value);
                        resumen.NivelesAjustados++;
                    }
                    else if (item.Tipo == ElementKind.Eje && item.Estado == MatchStatus.Falta && item.CurvaVinculo is Line linea)
                    {
                        Grid.Create(doc, linea).Name = item.Nombre;
                        resumen.EjesCreados++;
                    }
                }
                catch (Exception ex)
                {
                    resumen.Fallidos++;
                    resumen.Errores.Add(item.Nombre + ": " + ex.Message);
                }
            }
            return resumen;
        }

        /// <summary>
        /// Cada nivel del vínculo, buscado aquí por nombre: igual si la cota (llevada por la
        /// transformación del vínculo) coincide dentro de la tolerancia, difiere si no, falta si no
        /// existe aquí.
        /// </summary>
        private static void CompararNiveles(Document doc, Document vinculado, Transform t, List<LinkedClearanceItem> dif)
        {
            Dictionary<string, Level> aqui = IndexarNiveles(doc);
            foreach (Level otro in IndexarNiveles(vinculado).Values)
            {
                double cotaVinculo = Metros(t.OfPoint(new XYZ(0, 0, otro.Elevation)).Z);
                var item = new LinkedClearanceItem { Tipo = ElementKind.Nivel, Nombre = otro.Name, CotaVinculo = cotaVinculo, Estado = MatchStatus.Falta };
                if (aqui.TryGetValue(otro.Name, out Level nivel))
                {
                    item.IdAqui = nivel.Id;
                    item.CotaAqui = Metros(nivel.Elevation);
                    item.Estado = Math.Abs(item.CotaAqui.Value - cotaVinculo) <= TOLERANCIA_M ? MatchStatus.Igual : MatchStatus.Difiere;
                }
                dif.Add(item);
            }
        }

        /// <summary>
        /// Cada eje del vínculo, buscado aquí por nombre: igual si sus extremos (llevados por la
        /// transformación) coinciden dentro de la tolerancia, difiere si no, falta si no existe aquí.
        /// </summary>
        private static void CompararEjes(Document doc, Document vinculado, Transform t, List<LinkedClearanceItem> dif)
        {
            Dictionary<string, Grid> aqui = IndexarEjes(doc);
            foreach (Grid otro in IndexarEjes(vinculado).Values)
            {
                Curve curva = otro.Curve?.CreateTransformed(t);
                var item = new LinkedClearanceItem { Tipo = ElementKind.Eje, Nombre = otro.Name, CurvaVinculo = curva, Estado = MatchStatus.Falta };
                if (aqui.TryGetValue(otro.Name, out Grid eje))
                {
                    item.IdAqui = eje.Id;
                    bool igual = curva != null && eje.Curve != null
                        && Metros(curva.GetEndPoint(0).DistanceTo(eje.Curve.GetEndPoint(0))) <= TOLERANCIA_M
                        && Metros(curva.GetEndPoint(1).DistanceTo(eje.Curve.GetEndPoint(1))) <= TOLERANCIA_M;
                    item.Estado = igual ? MatchStatus.Igual : MatchStatus.Difiere;
                }
                dif.Add(item);
            }
        }

        /// <summary>
        /// Niveles del documento, indexados por nombre (insensible a mayúsculas).
        /// </summary>
        private static Dictionary<string, Level> IndexarNiveles(Document doc)
        {
            Dictionary<string, Level> dict = new Dictionary<string, Level>(StringComparer.CurrentCultureIgnoreCase);
            foreach (Level n in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
            {
                // Names that differ only in case collide under this comparer. The first element
                // the collector returns is kept and later ones are ignored, so matching sees one
                // element per name.
                if (!dict.ContainsKey(n.Name)) dict[n.Name] = n;
            }
            return dict;
        }

        /// <summary>
        /// Ejes del documento, indexados por nombre (insensible a mayúsculas).
        /// </summary>
        private static Dictionary<string, Grid> IndexarEjes(Document doc)
        {
            Dictionary<string, Grid> dict = new Dictionary<string, Grid>(StringComparer.CurrentCultureIgnoreCase);
            foreach (Grid g in new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>())
            {
                // Same first-wins rule as IndexarNiveles.
                if (!dict.ContainsKey(g.Name)) dict[g.Name] = g;
            }
            return dict;
        }

        /// <summary>
        /// Revit stores lengths in internal feet; these helpers convert to and from meters through
        /// UnitUtils, so 1 m corresponds to about 3.28084 ft.
        /// </summary>
        private static double Metros(double pies) => UnitUtils.ConvertFromInternalUnits(pies, UnitTypeId.Meters);
        private static double Pies(double metros) => UnitUtils.ConvertToInternalUnits(metros, UnitTypeId.Meters);
        #endregion
    }
}
