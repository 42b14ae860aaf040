/*
 * Models one room candidate in the room-creation list: its outline loops, bounding box, centre
 * point and area, plus the number, name and include and duplicate flags the list binds to. Edits
 * go through Cambiar, which raises PropertyChanged only when a value really changes. Contiene
 * tests whether a point lies inside the outline, and Llave gives a text key built from the centre
 * point.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Autodesk.Revit.DB;
using MelmeBex.Localization;

namespace MelmeBex.Models.CrearAmbientes
{
    /// <summary>
    /// Ambiente detectado para crear o ya existente. El contorno se guarda en pies internos:
    /// la comparación contra las habitaciones existentes usa la misma unidad de Revit y evita
    /// redondeos innecesarios fuera de las tolerancias documentadas.
    /// </summary>
    public sealed class AmbientePorCrear : INotifyPropertyChanged
    {
        public ElementId HabitacionId { get; set; }
        /// <summary>
        /// A room counts as existing exactly when it has a room id; a new candidate leaves
        /// HabitacionId null.
        /// </summary>
        public bool Existente => HabitacionId != null;
        public string Nivel { get; set; } = string.Empty;
        public ElementId VistaId { get; set; }
        public List<List<XYZ>> Contornos { get; } = new List<List<XYZ>>();
        public List<ElementId> Limites { get; } = new List<ElementId>();

        public double AreaM2 { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        /// <summary>
        /// Centre rounded to hundredths: X = 3.217 and Y = -1.5 give "322|-150", so two points that
        /// round to the same hundredths share a key. Invariant culture keeps the digits and the
        /// minus sign the same on every locale.
        /// </summary>
        public string Llave => Math.Round(X * 100).ToString(CultureInfo.InvariantCulture) + "|"
            + Math.Round(Y * 100).ToString(CultureInfo.InvariantCulture);
        public string AreaTexto => AreaM2.ToString("0.00", CultureInfo.InvariantCulture);
        public string Estado => Existente ? Lang.Get("CRA_Existing") : Lang.Get("CRA_New");

        private bool _incluir = true;
        public bool Incluir
        {
            get => _incluir;
            set => Cambiar(ref _incluir, value, nameof(Incluir));
        }

        private string _numero = string.Empty;
        public string Numero
        {
            get => _numero;
            // Null is stored as an empty string, so bindings and comparisons never see null.
            set => Cambiar(ref _numero, value ?? string.Empty, nameof(Numero));
        }

        private string _nombre = string.Empty;
        public string Nombre
        {
            get => _nombre;
            set => Cambiar(ref _nombre, value ?? string.Empty, nameof(Nombre));
        }

        private bool _duplicado;
        public bool Duplicado
        {
            get => _duplicado;
            set => Cambiar(ref _duplicado, value, nameof(Duplicado));
        }

        public bool Contiene(double x, double y)
        {
            // Precondition: MinX, MinY, MaxX and MaxY must first be filled from the outline. If
            // they stay at their zero defaults, every point away from the origin is rejected here.
            if (x < MinX || x > MaxX || y < MinY || y > MaxY) return false;
            bool adentro = false;
            foreach (var contorno in Contornos)
            {
                // Even-odd ray test: j trails i by one vertex and starts at the last one, so the
                // closing edge from the last vertex back to the first is included.
                for (int i = 0, j = contorno.Count - 1; i < contorno.Count; j = i++)
                {
                    var a = contorno[i]; var b = contorno[j];
                    // Skips edges that do not cross the horizontal line through y. This also
                    // guarantees that b.Y differs from a.Y in the division below.
                    if ((a.Y > y) == (b.Y > y)) continue;
                    double xCruce = (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X;
                    // One flag is toggled across all loops, so a point inside an inner loop (a
                    // hole) crosses an even number of edges and ends up outside.
                    if (x < xCruce) adentro = !adentro;
                }
            }
            return adentro;
        }

        private void Cambiar<T>(ref T campo, T valor, string nombre)
        {
            if (EqualityComparer<T>.Default.Equals(campo, valor)) return;
            campo = valor;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nombre));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public sealed class EtiquetaOpcion
    {
        public ElementId Id { get; set; }
        public string Texto { get; set; } = string.Empty;
        public bool EsAutomatica { get; set; }
        public override string ToString() => Texto;
    }

    public sealed class ResultadoCreacion
    {
        public int Creados { get; set; }
        public int Renombrados { get; set; }
        public int Etiquetas { get; set; }
        public int Fallidos { get; set; }
        public int Niveles { get; set; }
        public int NumerosAjustados { get; set; }
    }
}
