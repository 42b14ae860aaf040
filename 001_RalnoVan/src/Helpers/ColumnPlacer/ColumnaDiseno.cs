/*
 * Models one column on a footing in plan view. Its shape is held in local coordinates: a B×H
 * rectangle, a circle of Radio, or a Perfil polygon. Its placement is a Centro point plus a unit
 * width axis EjeU. ContornoMundo passes the local outline through AMundo to get world points.
 * Girar, HacerIrregular and RecentrarPerfil change the placement or the shape representation while
 * keeping the drawn polygon. Copia and Duplicar return independent copies. Firma and MismoDiseno
 * compare designs after rounding feet to millimetres.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Helpers.ColumnPlacer
{
    /// <summary>Una columna diseñada en planta sobre una zapata.</summary>
    public sealed class ColumnaDiseno
    {
        /// <summary>Lados del polígono con que se aproximan los círculos en planta.</summary>
        private const int LadosCirculo = 36;

        /// <summary>
        /// Id can only be set inside the class. Copia keeps it so a copy still refers to the same
        /// column, while Duplicar gives the copy a new one.
        /// </summary>
        public Guid Id { get; private set; } = Guid.NewGuid();
        public long ZapataId { get; set; }
        public EstadoColumna Estado { get; set; } = EstadoColumna.Marcada;
        public FormaColumna Forma { get; set; } = FormaColumna.Rectangular;

        /// <summary>Centro en coordenadas de trabajo (pies).</summary>
        public Pt2 Centro { get; set; }

        /// <summary>Eje local de anchura. El de profundidad es el suyo girado 90 grados en sentido antihorario.</summary>
        public Pt2 EjeU { get; set; } = new Pt2(1, 0);

        /// <summary>Anchura y profundidad de una forma rectangular.</summary>
        public double B { get; set; }
        public double H { get; set; }

        /// <summary>Radio de una forma circular.</summary>
        public double Radio { get; set; }

        /// <summary>Contorno local de las formas paramétrica e irregular.</summary>
        public List<Pt2> Perfil { get; set; } = new List<Pt2>();

        /// <summary>Parámetros numéricos de una columna definida por símbolo.</summary>
        public Dictionary<string, double> Parametros { get; set; }
            = new Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Symbol del catálogo en que se basó la columna.</summary>
        public long SimboloBaseId { get; set; }

        /// <summary>Familia del catálogo de la que salió la columna.</summary>
        public string Familia { get; set; } = string.Empty;
        /// <summary>Nombre del tipo dentro de su familia.</summary>
        public string Nombre { get; set; } = string.Empty;

        public string Mensaje { get; set; }
        /// <summary>
        /// 0 means no element has been created yet; EnModelo checks exactly that.
        /// </summary>
        public long ElementoId { get; set; }
        public bool Espejada { get; set; }

        /// <summary>Eje local de profundidad.</summary>
        public Pt2 EjeV => EjeU.PerpCcw();

        /// <summary>True cuando ya hay un elemento generado en Revit.</summary>
        public bool EnModelo => ElementoId != 0;

        /// <summary>True si la columna aún está por crear o actualizar en el modelo.</summary>
        public bool Pendiente =>
            Estado == EstadoColumna.Marcada
            || Estado == EstadoColumna.Fallida
            || Estado == EstadoColumna.Modificada;

        /// <summary>Ángulo del eje de anchura.</summary>
        public double AnguloRad => Math.Atan2(EjeU.Y, EjeU.X);

        /// <summary>Contorno en coordenadas locales, en el orden en que se dibuja el recuadro.</summary>
        public List<Pt2> ContornoLocal()
        {
            switch (Forma)
            {
                case FormaColumna.Circular:
                    // A circle becomes 36 vertices, starting on the +X axis and going
                    // counterclockwise, 10° apart.
                    return Enumerable.Range(0, LadosCirculo).Select(i =>
                    {
                        double a = 2 * Math.PI * i / LadosCirculo;
                        return new Pt2(Radio * Math.Cos(a), Radio * Math.Sin(a));
                    }).ToList();

                case FormaColumna.Parametrica:
                case FormaColumna.Irregular:
                    // A new list is returned, so changing the result leaves Perfil untouched.
                    return new List<Pt2>(Perfil);

                default:
                    // The rectangle is centred on the origin. Its corners are listed
                    // counterclockwise from the lower-left: (−B/2, −H/2), (B/2, −H/2), (B/2, H/2),
                    // (−B/2, H/2).
                    return new List<Pt2>
                    {
                        new Pt2(-B / 2, -H / 2),
                        new Pt2(B / 2, -H / 2),
                        new Pt2(B / 2, H / 2),
                        new Pt2(-B / 2, H / 2),
                    };
            }
        }

        /// <summary>Contorno en coordenadas del mundo.</summary>
        public List<Pt2> ContornoMundo() => ContornoLocal().Select(AMundo).ToList();

        /// <summary>
        /// Local X runs along EjeU and local Y along EjeV. ALocal undoes this only while EjeU has
        /// length 1, which Girar restores after each rotation.
        /// </summary>
        public Pt2 AMundo(Pt2 local) => Centro + EjeU * local.X + EjeV * local.Y;

        public Pt2 ALocal(Pt2 mundo)
        {
            var d = mundo - Centro;
            // Dot products with the two axes project the offset from Centro back onto local X and
            // Y.
            return new Pt2(d.Dot(EjeU), d.Dot(EjeV));
        }

        /// <summary>Perfil tal como se pinta, con la espejada invertida.</summary>
        public List<Pt2> PerfilFamilia()
        {
            // Mirroring flips the sign of local Y. The Perfil field itself is never changed by
            // this.
            return Espejada
                ? Perfil.Select(p => new Pt2(p.X, -p.Y)).ToList()
                : new List<Pt2>(Perfil);
        }

        /// <summary>Perfil tal como se pinta dada la marca de espejado, fuera de la instancia.</summary>
        public static List<Pt2> DesdeFamilia(IEnumerable<Pt2> perfil, bool espejada)
        {
            return espejada
                ? perfil.Select(p => new Pt2(p.X, -p.Y)).ToList()
                : perfil.ToList();
        }

        public void Girar(double deltaRad, Pt2 pivote)
        {
            // The centre turns around the pivot by the same angle as the axis. Normalizing the
            // axis stops its length from drifting over repeated rotations.
            Centro = pivote + (Centro - pivote).Rotated(deltaRad);
            EjeU = EjeU.Rotated(deltaRad).Normalized();
        }

        /// <summary>Lleva el contorno a Irregular conservando el dibujo.</summary>
        public void HacerIrregular()
        {
            if (Forma == FormaColumna.Irregular)
                return;

            // Takes a snapshot of the current outline, such as the rectangle's four corners or the
            // circle's 36 points, so the drawing does not change when the shape becomes a polygon.
            Perfil = ContornoLocal();
            Forma = FormaColumna.Irregular;
        }

        /// <summary>
        /// Recentra el perfil en su centroide: el contorno pasa a ir alrededor de (0,0)
        /// y el centro se corrige para que sea el mismo polígono de siempre.
        /// </summary>
        public void RecentrarPerfil()
        {
            if (Forma != FormaColumna.Irregular || Perfil.Count < 3)
                return;

            // A centroid already within 1e-9 of the origin is left alone.
            var dc = PlantaColumnas.Centroide(Perfil);
            if (dc.Length < 1e-9)
                return;

            // The new centre is the centroid's world position under the current Centro, so it must
            // be computed first. Shifting each point by −dc then puts every world vertex back
            // where it was.
            Centro = AMundo(dc);
            Perfil = Perfil.Select(p => p - dc).ToList();
        }

        /// <summary>
        /// Perfil and Parametros are copied into new collections, so editing the copy never changes
        /// the original. Id is kept.
        /// </summary>
        public ColumnaDiseno Copia() => new ColumnaDiseno
        {
            Id = Id,
            ZapataId = ZapataId,
            Estado = Estado,
            Forma = Forma,
            Centro = Centro,
            EjeU = EjeU,
            B = B,
            H = H,
            Radio = Radio,
            Perfil = new List<Pt2>(Perfil),
            Parametros = new Dictionary<string, double>(Parametros,
                            System.StringComparer.OrdinalIgnoreCase),
            SimboloBaseId = SimboloBaseId,
            Familia = Familia,
            Nombre = Nombre,
            Mensaje = Mensaje,
            ElementoId = ElementoId,
            Espejada = Espejada,
        };

        /// <summary>
        /// The duplicate is a new, unplaced column. It has a new Id, its state is reset to Marcada,
        /// it has no message and no linked element, and it is not mirrored.
        /// </summary>
        public ColumnaDiseno Duplicar()
        {
            var c = Copia();
            c.Id = Guid.NewGuid();
            c.Estado = EstadoColumna.Marcada;
            c.Mensaje = null;
            c.ElementoId = 0;
            c.Espejada = false;
            return c;
        }

        /// <summary>Huella de la forma para comparar dos piezas sin Revit de por medio.</summary>
        public string Firma()
        {
            // Lengths are rounded to whole millimetres, so differences below half a millimetre
            // give the same signature. Parameters are sorted by key, ignoring case, so the order
            // they were added in does not matter.
            switch (Forma)
            {
                case FormaColumna.Circular:
                    return $"C|{Mm(Radio)}";

                case FormaColumna.Irregular:
                    return "I|" + string.Join(";",
                        Perfil.Select(p => $"{Mm(p.X)},{Mm(p.Y)}"));

                case FormaColumna.Parametrica:
                    return $"P|{SimboloBaseId}|" + string.Join(";",
                        Parametros.OrderBy(p => p.Key, System.StringComparer.OrdinalIgnoreCase)
                            .Select(p => $"{p.Key}={Mm(p.Value)}"));

                default:
                    return $"R|{Mm(B)}|{Mm(H)}";
            }
        }

        public bool MismoDiseno(ColumnaDiseno otra)
        {
            // The centres must be within 0.0016404… ft of each other, which is 0.5 mm. A matching
            // sine alone would also accept a 180° turn, so the positive dot product of the axes
            // rules out opposite orientations.
            return Forma == otra.Forma
                && Firma() == otra.Firma()
                && SimboloBaseId == otra.SimboloBaseId
                && string.Equals(Nombre.Trim(), otra.Nombre.Trim(), StringComparison.Ordinal)
                && Centro.DistanceTo(otra.Centro) < 0.0016404199475065617
                && Math.Sin(AnguloRad - otra.AnguloRad) is var difSen
                && Math.Abs(difSen) < 1e-4
                && EjeU.Dot(otra.EjeU) > 0;
        }

        /// <summary>
        /// 1 ft is 304.8 mm, rounded to the nearest millimetre: 0.5 ft gives 152.4 mm, which
        /// becomes 152.
        /// </summary>
        private static long Mm(double ft) => (long)Math.Round(ft * 304.8);
    }
}
