/*
 * Models a tree of electrical panels and draws it as a one-line diagram in a view. LoadNode holds
 * one panel with its children and derives display text and a subtree count. ViewReport collects
 * counts and errors while drawing. In PanelDrawing, AsignarNiveles must run before DibujarRama
 * because it sets the depth that places each box in a column. DibujarRama then recurses down the
 * tree, linking each parent to its children. NombreVistaLibre picks a view name that is not
 * already taken, and Point3 is the metre-based vector shared with the routing helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Extensions.Logging;
using System.Linq;
using App.Text;
using Autodesk.Revit.DB;
using SelreTix.Localization;

namespace DrainVent
{
    /// <summary>
    /// Un equipo del árbol de expansión: un cuadro con los subcuadros que alimenta.
    /// </summary>
    public sealed class LoadNode
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Nombre { get; set; } = StringTable.GetString56();
        public string Tension { get; set; } = StringTable.GetString56();
        public int Circuitos { get; set; }
        /// <summary>
        /// Load in VA; CargaTexto divides it by 1000, so 12500 is shown as 12.5 in the string-table
        /// format plus a suffix, and zero or negative loads give the default text.
        /// </summary>
        public double CargaVA { get; set; }
        public List<LoadNode> Hijos { get; } = new List<LoadNode>();
        public int Nivel { get; set; }

        public string CargaTexto
        {
            get
            {
                if (CargaVA <= 0) return StringTable.GetString56();
                return (CargaVA / 1000.0).ToString(StringTable.GetString271(), CultureInfo.CurrentCulture) + StringTable.GetString957();
            }
        }

        public string Resumen
        {
            get
            {
                List<string> partes = new List<string>();
                if (!string.IsNullOrWhiteSpace(Tension)) partes.Add(Tension);
                // Each part is added only when present, so a panel with no voltage and no load
                // shows only its circuit count; parts are joined with a separator.
                if (Circuitos > 0) partes.Add(string.Format(Lang.Get(StringTable.GetString958()), Circuitos));
                if (CargaVA > 0) partes.Add(CargaTexto);
                return string.Join(StringTable.GetString959(), partes);
            }
        }

        /// <summary>
        /// Counts this node plus all descendants recursively: a panel with two children, one of
        /// which has a child, gives 4.
        /// </summary>
        public int Cuenta { get { return 1 + Hijos.Sum(h => h.Cuenta); } }
    }

    /// <summary>Qué se ha podido dibujar y qué no en una vista.</summary>
    public sealed class ViewReport
    {
        public ElementId VistaId { get; set; } = ElementId.InvalidElementId;
        public string NombreVista { get; set; } = StringTable.GetString56();
        public int Tableros { get; set; }
        public int Lineas { get; set; }
        public int Textos { get; set; }
        public List<string> Errores { get; } = new List<string>();
    }

    /// <summary>Dibujo del árbol de cuadros en una vista: una caja por equipo y líneas hacia sus hijos.</summary>
    public static partial class PanelDrawing
    {
        private const string MODULO = "SelreTix";
        /// <summary>
        /// Sizes and steps are in metres; the column step (3.6) exceeds the box width (2.2) and the
        /// row step (1.4) exceeds the box height (0.9), so neighbouring boxes do not overlap.
        /// </summary>
        private const double CAJA_ANCHO_M = 2.2;
        private const double CAJA_ALTO_M = 0.9;
        private const double PASO_X_M = 3.6;
        private const double PASO_Y_M = 1.4;

        /// <summary>
        /// El árbol de distribución del modelo: un nodo por equipo del que salen circuitos, con
        /// sus circuitos, su carga y su tensión, y como hijos los equipos que esos circuitos
        /// alimentan. Las raíces son los que nadie alimenta, por nombre.
        /// </summary>
        public static List<LoadNode> ReadTree(Document doc)
        {
            var nodos = new Dictionary<long, LoadNode>();
            var alimentados = new HashSet<long>();
            LoadNode Nodo(Element e)
            {
                if (!nodos.TryGetValue(e.Id.Value, out LoadNode n)) nodos[e.Id.Value] = n = new LoadNode { Id = e.Id, Nombre = e.Name };
                return n;
            }
            foreach (var sistema in new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalSystem)).Cast<Autodesk.Revit.DB.Electrical.ElectricalSystem>())
            {
                if (sistema.BaseEquipment == null) continue;
                LoadNode tablero = Nodo(sistema.BaseEquipment);
                tablero.Circuitos++;
                tablero.CargaVA += sistema.ApparentLoad;
                if (sistema.Voltage > 0) tablero.Tension = sistema.Voltage.ToString("0", CultureInfo.CurrentCulture) + " V";
                foreach (Element e in sistema.Elements)
                {
                    if (e.Category == null || e.Category.Id.IntegerValue != (int)BuiltInCategory.OST_ElectricalEquipment || e.Id == sistema.BaseEquipment.Id) continue;
                    LoadNode hijo = Nodo(e);
                    if (!tablero.Hijos.Contains(hijo)) tablero.Hijos.Add(hijo);
                    alimentados.Add(e.Id.Value);
                }
            }
            return nodos.Values.Where(n => !alimentados.Contains(n.Id.Value)).OrderBy(n => n.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Dibuja los árboles elegidos en una vista de borrador nueva, con nombre libre y la escala
        /// pedida: una columna por profundidad y los árboles uno debajo de otro.
        /// </summary>
        public static ViewReport Draw(Document doc, IEnumerable<LoadNode> raices, string nombre, int escala)
        {
            var informe = new ViewReport();
            ElementId tipoVista = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting)?.Id;
            if (tipoVista == null) { informe.Errores.Add(Lang.Get("Uni_SinTipoVista")); return informe; }
            Element tipoTexto = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).FirstElement();
            if (tipoTexto == null) { informe.Errores.Add(Lang.Get("Uni_SinTipoTexto")); return informe; }
            ViewDrafting vista;
            try
            {
                vista = ViewDrafting.Create(doc, tipoVista);
                vista.Name = NombreVistaLibre(doc, nombre);
                vista.Scale = escala;
            }
            catch (Exception ex)
            {
                informe.Errores.Add(Lang.Get("Uni_NoCreoVista") + ": " + ex.Message);
                return informe;
            }
            informe.VistaId = vista.Id;
            informe.NombreVista = vista.Name;
            double y = 0;
            var vistos = new HashSet<ElementId>();
            foreach (LoadNode raiz in raices ?? Enumerable.Empty<LoadNode>())
            {
                AsignarNiveles(raiz, 0, vistos);
                y = DibujarRama(doc, vista, raiz, y, informe, tipoTexto.Id) - PASO_Y_M;
            }
            return informe;
        }

        private static void AsignarNiveles(LoadNode nodo, int nivel, HashSet<ElementId> vistos)
        {
            // Add returns false for an id already seen, so a node reached twice keeps its first
            // depth and its subtree is not walked again; nodes that share the default invalid id
            // all count as one.
            if (!vistos.Add(nodo.Id)) return;
            nodo.Nivel = nivel;
            foreach (LoadNode hijo in nodo.Hijos) AsignarNiveles(hijo, nivel + 1, vistos);
        }

        /// <summary>Dibuja un equipo y, debajo, sus hijos. Devuelve la cota Y de la última fila usada.</summary>
        private static double DibujarRama(Document doc, View vista, LoadNode nodo, double y, ViewReport informe, ElementId tipoTextoId)
        {
            // The column comes from the depth, so depth 2 is drawn at x = 7.2 m.
            double x = nodo.Nivel * PASO_X_M;
            DibujarCaja(doc, vista, x, y, nodo, informe, tipoTextoId);
            double yCaja = y;
            double yHijo = y - PASO_Y_M;
            foreach (LoadNode hijo in nodo.Hijos)
            {
                // Each child gets a vertical line starting half a box width right of x and half a
                // box height below y, then a horizontal line into the child's column.
                double xBajada = x + CAJA_ANCHO_M / 2;
                DibujarLinea(doc, vista, new XYZ(Pies(xBajada), Pies(yCaja - CAJA_ALTO_M / 2), 0), new XYZ(Pies(xBajada), Pies(yHijo), 0), informe);
                DibujarLinea(doc, vista, new XYZ(Pies(xBajada), Pies(yHijo), 0), new XYZ(Pies((nodo.Nivel + 1) * PASO_X_M), Pies(yHijo), 0), informe);
                // The recursion returns the row just below the child's whole subtree, and one more
                // step is subtracted so the next sibling starts below it.
                yHijo = DibujarRama(doc, vista, hijo, yHijo, informe, tipoTextoId);
                yHijo -= PASO_Y_M;
            }
            // Trace: a leaf at y = 0 returns -1.4; a parent at 0 with that one leaf draws it at
            // -1.4, which returns -2.8, so the loop leaves -4.2 and the parent returns -2.8.
            return nodo.Hijos.Count == 0 ? y - PASO_Y_M : yHijo + PASO_Y_M;
        }

        /// <summary>La caja de un equipo: un rectángulo desde (x, y) hacia abajo y a la derecha y su resumen dentro.</summary>
        private static void DibujarCaja(Document doc, View vista, double x, double y, LoadNode nodo, ViewReport informe, ElementId tipoTextoId)
        {
            XYZ a = new XYZ(Pies(x), Pies(y), 0), b = new XYZ(Pies(x + CAJA_ANCHO_M), Pies(y), 0);
            XYZ c = new XYZ(Pies(x + CAJA_ANCHO_M), Pies(y - CAJA_ALTO_M), 0), d = new XYZ(Pies(x), Pies(y - CAJA_ALTO_M), 0);
            DibujarLinea(doc, vista, a, b, informe);
            DibujarLinea(doc, vista, b, c, informe);
            DibujarLinea(doc, vista, c, d, informe);
            DibujarLinea(doc, vista, d, a, informe);
            try
            {
                TextNote.Create(doc, vista.Id, new XYZ(Pies(x + 0.1), Pies(y - 0.1), 0), nodo.Resumen, tipoTextoId);
                informe.Textos++;
            }
            catch (Exception ex) { informe.Errores.Add(nodo.Nombre + ": " + ex.Message); }
            informe.Tableros++;
        }

        /// <summary>Una línea de detalle en la vista; un fallo queda en los errores del informe.</summary>
        private static void DibujarLinea(Document doc, View vista, XYZ desde, XYZ hasta, ViewReport informe)
        {
            try
            {
                doc.Create.NewDetailCurve(vista, Line.CreateBound(desde, hasta));
                informe.Lineas++;
            }
            catch (Exception ex) { informe.Errores.Add(ex.Message); }
        }

        private static string NombreVistaLibre(Document doc, string deseado)
        {
            // A blank requested name is replaced by the localized default before checking for
            // clashes.
            string nombre = string.IsNullOrWhiteSpace(deseado) ? Lang.Get(StringTable.GetString971()) : deseado;
            HashSet<string> usados = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name),
                StringComparer.CurrentCultureIgnoreCase);
            if (!usados.Contains(nombre)) return nombre;
            // Tries suffixes 2 to 999 after a separator; if the name and suffix 2 are taken,
            // suffix 3 is returned.
            for (int i = 2; i < 1000; i++)
            {
                string candidato = nombre + StringTable.GetString60() + i.ToString(CultureInfo.InvariantCulture);
                if (!usados.Contains(candidato)) return candidato;
            }
            // After 998 clashes it appends six characters of a new GUID instead.
            return nombre + StringTable.GetString60() + Guid.NewGuid().ToString(StringTable.GetString972()).Substring(0, 6);
        }

        private static double Pies(double m)
        {
            // Converts metres to Revit's internal feet for drawing coordinates.
            return UnitUtils.ConvertToInternalUnits(m, UnitTypeId.Meters);
        }
    }

    /// <summary>Punto o vector 3D en metros.</summary>
    public readonly struct Point3
    {
        public Point3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Point3 operator +(Point3 a, Point3 b) { return new Point3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Point3 operator -(Point3 a, Point3 b) { return new Point3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Point3 operator *(Point3 a, double k) { return new Point3(a.X * k, a.Y * k, a.Z * k); }

        /// <summary>
        /// Euclidean length, so (3, 4, 0) gives 5.
        /// </summary>
        public double Largo { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }

        public double Dot(Point3 o) { return X * o.X + Y * o.Y + Z * o.Z; }

        /// <summary>
        /// Right-handed cross product: (1, 0, 0) × (0, 1, 0) gives (0, 0, 1).
        /// </summary>
        public Point3 Cross(Point3 o) { return new Point3(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X); }

        public Point3 Normalized()
        {
            double l = Largo;
            // Lengths below 1e-12 return the zero vector instead of dividing, so callers get zeros
            // rather than NaN.
            return l < 1e-12 ? new Point3(0, 0, 0) : new Point3(X / l, Y / l, Z / l);
        }

        /// <summary>
        /// Distance is the length of the difference, so (0, 0, 0) to (3, 4, 0) gives 5.
        /// </summary>
        public double DistanceTo(Point3 o) { return (this - o).Largo; }
    }
}
