/*
 * Turns key presses into route headings and snaps the cursor onto them. ApplyKey updates a Route's
 * heading, vertical flag and last key. SnapPoint projects the cursor from the route's tip along
 * that heading and applies the slope. UndoLastSegment restores the heading from the previous
 * segment, and the axis helpers flatten view directions into plan.
 */
#nullable enable
using System;
using App.Layout;

namespace DrainVent
{
    public static class RouteMath
    {
        private const string MODULO = "SelreTix";
        private const double EPS = 1e-09;
        public const double DOBLE_TOQUE_MS = 400d;
        public const double MINIMO_TRAMO_M = 0.01;

        /// <summary>
        /// Vectors are compared componentwise, so a direction and its reverse never count as the
        /// same.
        /// </summary>
        public static bool IsSameDirection(Point3 a, Point3 b) => (a - b).Largo < 1e-06;

        public static Point3 DirectionVector(MoveKey tecla, ViewAxes? vista)
        {
            ViewAxes ejes = vista ?? new ViewAxes();
            // Any key other than left, right or back falls to the default and moves forward.
            return tecla switch
            {
                MoveKey.Izquierda => ejes.Derecha * -1d,
                MoveKey.Derecha => ejes.Derecha,
                MoveKey.Atras => ejes.Adelante * -1d,
                _ => ejes.Adelante
            };
        }

        /* Doble toque adelante/atras: sube o baja. La misma direccion del rumbo: voltea. */
        public static MoveResult ApplyKey(Route? ruta, MoveKey tecla, ViewAxes? vista, double msDesdeUltima)
        {
            if (ruta == null) return MoveResult.Nada;

            ViewAxes ejes = vista ?? new ViewAxes();
            bool mismaTecla = ruta.UltimaTecla == tecla;
            bool dobleToque = msDesdeUltima <= DOBLE_TOQUE_MS;
            bool teclaVertical = tecla == MoveKey.Adelante || tecla == MoveKey.Atras;

            // A second forward or back press within 400 ms makes the route vertical. Forward goes
            // up and back goes down.
            if (mismaTecla && dobleToque && teclaVertical)
            {
                ruta.EsVertical = true;
                ruta.Rumbo = tecla == MoveKey.Adelante ? ejes.Arriba : ejes.Arriba * -1d;
                ruta.UltimaTecla = tecla;
                return MoveResult.Vertical;
            }

            Point3 direccion = DirectionVector(tecla, ejes);
            // Pressing the key of the current horizontal heading reverses it. Pressing it once
            // more restores it, because the reversed heading no longer matches.
            if (!ruta.EsVertical && ruta.Rumbo.HasValue && IsSameDirection(ruta.Rumbo.Value, direccion))
            {
                ruta.Rumbo = direccion * -1d;
                ruta.UltimaTecla = tecla;
                return MoveResult.Volteo;
            }

            ruta.EsVertical = false;
            ruta.Rumbo = direccion;
            ruta.UltimaTecla = tecla;
            return MoveResult.Rumbo;
        }

        public static double NearestValue(double[]? valores, double objetivo)
        {
            // Ties keep the earlier value, because a distance must be strictly smaller to replace
            // the best one. Values 1, 2, 3 with target 2.4 give 2.
            if (valores == null || valores.Length == 0) return 0d;

            double mejor = valores[0];
            double distancia = double.MaxValue;
            foreach (double valor in valores)
            {
                double d = Math.Abs(valor - objetivo);
                if (d >= distancia) continue;
                distancia = d;
                mejor = valor;
            }
            return mejor;
        }

        public static ViewAxes HorizontalView(ViewAxes? vista)
        {
            ViewAxes ejes = vista ?? new ViewAxes();
            // Snaps the view's plan right to a world axis, then sets forward a quarter turn
            // counterclockwise from it, flipped if needed to face the view's forward. For example,
            // a right of (0.9, 0.4) becomes (1, 0) with forward (0, 1).
            Point3 derecha = NearestCardinal(new Point3(ejes.Derecha.X, ejes.Derecha.Y, 0d));
            Point3 adelante = new Point3(-derecha.Y, derecha.X, 0d);
            Point3 adelanteVista = new Point3(ejes.Adelante.X, ejes.Adelante.Y, 0d);
            return new ViewAxes
            {
                Derecha = derecha,
                Adelante = adelanteVista.Dot(adelante) >= 0d ? adelante : adelante * -1d,
                Arriba = new Point3(0d, 0d, 1d)
            };
        }

        private static Point3 NearestCardinal(Point3 direccion)
        {
            Point3[] cardinales = new Point3[]
            {
                new Point3(1d, 0d, 0d), new Point3(-1d, 0d, 0d), new Point3(0d, 1d, 0d), new Point3(0d, -1d, 0d)
            };
            // Ties keep the first axis in the order +X, -X, +Y, -Y, so a zero direction returns
            // +X.
            Point3 mejor = cardinales[0];
            double maximo = double.MinValue;
            foreach (Point3 cardinal in cardinales)
            {
                double p = direccion.Dot(cardinal);
                if (p <= maximo) continue;
                maximo = p;
                mejor = cardinal;
            }
            return mejor;
        }

        public static Point3 NearestAxisIn(Point3 direccion, ViewAxes? vista)
        {
            ViewAxes ejes = vista ?? new ViewAxes();
            Point3[] ejesPlanta = new Point3[] { ejes.Derecha, ejes.Derecha * -1d, ejes.Adelante, ejes.Adelante * -1d };
            Point3 mejor = ejesPlanta[0];
            double maximo = double.MinValue;
            foreach (Point3 eje in ejesPlanta)
            {
                double p = direccion.Dot(eje);
                if (p <= maximo) continue;
                maximo = p;
                mejor = eje;
            }
            return mejor;
        }

        public static bool UndoLastSegment(Route? ruta)
        {
            if (ruta == null || ruta.Tramos.Count == 0) return false;

            ruta.Tramos.RemoveAt(ruta.Tramos.Count - 1);
            if (ruta.Tramos.Count == 0)
            {
                ruta.Rumbo = null;
                ruta.EsVertical = false;
                ruta.UltimaTecla = null;
                return true;
            }

            Segment ultimo = ruta.Tramos[ruta.Tramos.Count - 1];
            // Only the heading and vertical mode come back from the new last segment. The last key
            // and the slope stay as they were.
            ruta.Rumbo = ultimo.Rumbo;
            ruta.EsVertical = ultimo.Vertical;
            return true;
        }

        /* Proyecta el cursor sobre el rumbo desde la punta y aplica la pendiente. */
        public static Point3 SnapPoint(Route? ruta, Point3 cursor, ViewAxes? vista)
        {
            if (ruta == null) return cursor;

            Point3 punta = ruta.Punta;
            Point3 rumbo = ruta.Rumbo ?? NearestAxisIn(cursor - punta, vista);
            if (rumbo.Largo < EPS) return cursor;

            // The advance is clamped at zero, so a cursor behind the tip snaps to the tip. It
            // equals the distance along the heading only when the heading has unit length.
            double avance = Math.Max(0d, (cursor - punta).Dot(rumbo));
            Point3 proyectado = punta + rumbo * avance;
            double pendiente = ruta.EsVertical ? 0d : ruta.PendientePct;
            if (Math.Abs(pendiente) < EPS) return proyectado;
            // The slope lowers the point by the advance times the percentage over 100. For
            // example, 2 m at 2% drops 0.04 m.
            return new Point3(proyectado.X, proyectado.Y, proyectado.Z - avance * pendiente / 100d);
        }
    }
}
