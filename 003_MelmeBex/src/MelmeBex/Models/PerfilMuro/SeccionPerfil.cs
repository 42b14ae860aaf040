/*
 * Edits a free cross-section polygon in a normalized box, X from -0.5 to 0.5 and Y from 0 to 1. It
 * can be seeded from a template, then edited point by point, mirrored, validated and triangulated.
 * Each point is either a corner or a smooth point. The curved outline comes from TrazoSuave, fed
 * with the points in counterclockwise order by Tramos, and Silueta samples that outline back into
 * plain points. Every edit that succeeds sets Plantilla to Libre, so a template value means the
 * points are exactly as Aplicar left them. Valida checks the raw polygon first and the sampled
 * curve second. Triangular expects the counterclockwise list that Antihorario returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Models.MuroCara;
using MelmeBex.Models.PatronMuro;

namespace MelmeBex.Models.PerfilMuro
{
    /// <summary>Un punto de la sección. Los ojos de la curva los calcula <c>TrazoSuave</c> sobre
    /// <c>PuntoUV</c>, al que se convierte cada punto.</summary>
    public sealed class PuntoSeccion
    {
        /// <summary>
        /// Suave defaults to false, so every point added through Anadir is a corner until Suavizar
        /// marks it otherwise.
        /// </summary>
        public PuntoSeccion(double x, double y, bool suave = false)
        {
            X = x;
            Y = y;
            Suave = suave;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public bool Suave { get; set; }

        /// <summary>
        /// Copies all three values into a new object, so editing the copy never changes this point.
        /// Antihorario, Simetrizar and SeccionPerfil.Clonar rely on this.
        /// </summary>
        public PuntoSeccion Clonar()
        {
            return new PuntoSeccion(X, Y, Suave);
        }
    }

    /// <summary>Una sección libre, y no un cuadro: cualquier polígono alrededor del cerámico.
    /// Cuadrada, un hexágono, una nube, una L. Es la pieza base del canto.
    ///
    /// <para>Los puntos van en cotas normalizadas: X entre -0,5 y 0,5, Y entre 0 y 1.</para>
    ///
    /// <para>Se ve como tramos rectos, pero no contesta con ellos: lleva un ojo de Bézier sobre
    /// cada arista, y un punto que no es suave es una esquina.
    /// <see cref="Simetrizar"/> lo respeta.</para></summary>
    public sealed class SeccionPerfil
    {
        /// <summary>
        /// Only Insertar and Borrar enforce these limits. Mover and AlternarSuave never change the
        /// count.
        /// </summary>
        public const int MaximoPuntos = 64;
        public const int MinimoPuntos = 3;

        /// <summary>Lo que hay que separarse, en unidad normalizada, para contar como punto
        /// aparte. Un punto no se puede dejar encima de otro.</summary>
        private const double SeparacionMinima = 0.012;

        /// <summary>Más allá del cuadro cuenta, porque el ojo de un punto bajo o alto deja el
        /// ovalo por fuera de la esquina. Es lo que despeja la comprobación de la silueta.</summary>
        private const double HolguraCurva = 0.03;

        public List<PuntoSeccion> Puntos { get; } = new List<PuntoSeccion>();

        /// <summary>
        /// Aplicar sets this to the template it actually built. Insertar, Borrar, Mover,
        /// AlternarSuave and Simetrizar set it to Libre.
        /// </summary>
        public PlantillaSeccion Plantilla { get; private set; } = PlantillaSeccion.Rectangulo;

        public SeccionPerfil()
        {
            // A new section therefore always starts as the full 1×1 box with four corner points.
            Aplicar(PlantillaSeccion.Rectangulo);
        }

        public void Aplicar(PlantillaSeccion plantilla)
        {
            // The list is cleared first, so each template starts from nothing and no smoothness
            // flag survives from the previous shape.
            Puntos.Clear();
            switch (plantilla)
            {
                case PlantillaSeccion.Redondeado:
                    // Sixteen points on a circle of radius 0.5 centred at (0, 0.5). Suavizar with
                    // no indices makes all of them smooth, so the shape has no corners.
                    Elipse(16);
                    Suavizar();
                    break;
                case PlantillaSeccion.Gota:
                    Gota();
                    // Gota adds nine points, and index 6 is the top tip at (0, 1). That tip stays
                    // the only corner.
                    Suavizar(6);
                    break;
                case PlantillaSeccion.Ala:
                    Ala();
                    // Indices 0 and 1 are the two ends of the flat base, (-0.5, 0) and (0.5,
                    // 0.08). They stay corners while the rest of the outline curves.
                    Suavizar(0, 1);
                    break;
                case PlantillaSeccion.Onda:
                    Onda();
                    // Onda builds 22 points, 11 along each wavy side. Indices 0, 10, 11 and 21 are
                    // the four ends of those sides, so the short vertical sides stay straight.
                    Suavizar(0, 10, 11, 21);
                    break;
                case PlantillaSeccion.Triangulo:
                    // Templates built only from Anadir or Lista never call Suavizar, so every
                    // point in them is a corner.
                    Anadir(-0.5, 0);
                    Anadir(0.5, 0);
                    Anadir(0, 1);
                    break;
                case PlantillaSeccion.Hexagono:
                    Anadir(-0.5, 0.25);
                    Anadir(-0.25, 0);
                    Anadir(0.25, 0);
                    Anadir(0.5, 0.25);
                    Anadir(0.25, 1);
                    Anadir(-0.25, 1);
                    break;
                case PlantillaSeccion.Capsula:
                    Capsula();
                    // Capsula builds 18 points. Indices 0, 8, 9 and 17 are (-0.5, 0.25), (0.5,
                    // 0.25), (0.5, 0.75) and (-0.5, 0.75), the places where the arcs meet the
                    // straight sides.
                    Suavizar(0, 8, 9, 17);
                    break;
                case PlantillaSeccion.Aerodinamico:
                    Aerodinamico();
                    // Index 0 is the tail at the bottom, at (0, 0). It is the only corner, so the
                    // nose at the top is rounded.
                    Suavizar(0);
                    break;
                case PlantillaSeccion.Lente:
                    Lente();
                    // Lente builds 24 points. Index 0 is the bottom tip (0, 0) and index 12 is the
                    // top tip (0, 1), and both stay corners.
                    Suavizar(0, 12);
                    break;
                case PlantillaSeccion.Rombo:
                    Anadir(0, 0);
                    Anadir(0.5, 0.5);
                    Anadir(0, 1);
                    Anadir(-0.5, 0.5);
                    break;
                case PlantillaSeccion.Trapecio:
                    // Dispuestos al revés de lo que parece: un trapecio isósceles de una pieza de
                    // cerámico va con la cara mayor dentro y la menor afuera, no al revés.
                    Anadir(-0.5, 0);
                    Anadir(0.5, 0);
                    Anadir(0.25, 1);
                    Anadir(-0.25, 1);
                    break;
                case PlantillaSeccion.Octogono:
                    Anadir(-0.2, 0);
                    Anadir(0.2, 0);
                    Anadir(0.5, 0.3);
                    Anadir(0.5, 0.7);
                    Anadir(0.2, 1);
                    Anadir(-0.2, 1);
                    Anadir(-0.5, 0.7);
                    Anadir(-0.5, 0.3);
                    break;
                case PlantillaSeccion.MediaCana:
                    // With i running from 0 to 16 there are 17 points. They go from (0.5, 0) over
                    // (0, 1) down to (-0.5, 0), and the two base ends, indices 0 and 16, stay
                    // corners.
                    for (var i = 0; i <= 16; i++)
                    {
                        var angulo = Math.PI * i / 16.0;
                        Anadir(0.5 * Math.Cos(angulo), Math.Sin(angulo));
                    }
                    Suavizar(0, 16);
                    break;
                case PlantillaSeccion.PerfilT:
                    // Un alma estrecha que sube hasta el ala, que ocupa todo el ancho arriba.
                    Lista((-0.12, 0), (0.12, 0), (0.12, 0.82), (0.5, 0.82), (0.5, 1), (-0.5, 1),
                        (-0.5, 0.82), (-0.12, 0.82));
                    break;
                case PlantillaSeccion.PerfilL:
                    Lista((-0.5, 0), (-0.26, 0), (-0.26, 0.82), (0.5, 0.82), (0.5, 1), (-0.5, 1));
                    break;
                case PlantillaSeccion.PerfilU:
                    Lista((-0.5, 0), (-0.3, 0), (-0.3, 0.84), (0.3, 0.84), (0.3, 0), (0.5, 0), (0.5, 1),
                        (-0.5, 1));
                    break;
                case PlantillaSeccion.PerfilI:
                    Lista((-0.5, 0), (0.5, 0), (0.5, 0.16), (0.1, 0.16), (0.1, 0.84), (0.5, 0.84), (0.5, 1),
                        (-0.5, 1), (-0.5, 0.84), (-0.1, 0.84), (-0.1, 0.16), (-0.5, 0.16));
                    break;
                case PlantillaSeccion.PerfilZ:
                    // En diagonal, de punta a punta: así las dos aletas del borde quedan del mismo
                    // tamaño.
                    Lista((-0.5, 0), (0.12, 0), (0.12, 0.84), (0.5, 0.84), (0.5, 1), (-0.12, 1),
                        (-0.12, 0.16), (-0.5, 0.16));
                    break;
                case PlantillaSeccion.Cruz:
                    Lista((-0.14, 0), (0.14, 0), (0.14, 0.36), (0.5, 0.36), (0.5, 0.64), (0.14, 0.64),
                        (0.14, 1), (-0.14, 1), (-0.14, 0.64), (-0.5, 0.64), (-0.5, 0.36), (-0.14, 0.36));
                    break;
                case PlantillaSeccion.Estrella:
                    // Ten points at 36° steps around (0, 0.5). Even indices use radius 0.5 and odd
                    // ones use 0.21. Index 0 starts at -90°, which puts an outer tip at (0, 0).
                    for (var i = 0; i < 10; i++)
                    {
                        var radio = i % 2 == 0 ? 0.5 : 0.21;
                        var angulo = -Math.PI / 2.0 + Math.PI * i / 5.0;
                        Anadir(radio * Math.Cos(angulo), 0.5 + radio * Math.Sin(angulo));
                    }
                    break;
                case PlantillaSeccion.Dentado:
                    // Cuatro dientes sobre la cara derecha.
                    Anadir(-0.5, 0);
                    Anadir(0.2, 0);
                    for (var i = 0; i < 4; i++)
                    {
                        var y = 0.25 * i;
                        Anadir(0.5, y + 0.125);
                        Anadir(0.2, y + 0.25);
                    }
                    Anadir(-0.5, 1);
                    break;
                case PlantillaSeccion.LamaCurva:
                    // LamaCurva builds 26 points. Indices 0, 12, 13 and 25 are the ends of the two
                    // sides, at t = 0 and t = 1.
                    LamaCurva();
                    Suavizar(0, 12, 13, 25);
                    break;
                case PlantillaSeccion.Hoja:
                    // At t = 0 and t = 1 the sine is 0, so both sides meet at (0, 0) and (0, 1).
                    // The factor 1 - 0.35·t narrows the upper half. The loops give 13 + 11 = 24
                    // points, and indices 0 and 12 are the tips.
                    for (var i = 0; i <= 12; i++)
                    {
                        var t = i / 12.0;
                        Anadir(0.5 * Math.Pow(Math.Sin(Math.PI * t), 0.8) * (1.0 - 0.35 * t), t);
                    }
                    for (var i = 11; i >= 1; i--)
                    {
                        var t = i / 12.0;
                        Anadir(-0.5 * Math.Pow(Math.Sin(Math.PI * t), 0.8) * (1.0 - 0.35 * t), t);
                    }
                    Suavizar(0, 12);
                    break;
                default:
                    // This branch also catches any value that has no case, Libre included, and
                    // records Rectangulo. So Aplicar(Libre) resets the section to the plain box.
                    Anadir(-0.5, 0);
                    Anadir(0.5, 0);
                    Anadir(0.5, 1);
                    Anadir(-0.5, 1);
                    plantilla = PlantillaSeccion.Rectangulo;
                    break;
            }
            Plantilla = plantilla;
        }

        private void Anadir(double x, double y)
        {
            Puntos.Add(new PuntoSeccion(x, y));
        }

        /// <summary>Deja los puntos indicados como esquinas y el resto como curvos. Las plantillas
        /// redondeadas parten de aristas rectas y se suavizan aquí, para que el croquis ya salga de
        /// la forma que va a tener el canto y no de su caricatura poligonal.</summary>
        private void Suavizar(params int[] esquinas)
        {
            // An index given in esquinas becomes a corner and every other point becomes smooth.
            // The indices must match the order the points were added in.
            for (var i = 0; i < Puntos.Count; i++) Puntos[i].Suave = Array.IndexOf(esquinas, i) < 0;
        }

        private void Lista(params (double x, double y)[] puntos)
        {
            foreach (var p in puntos) Anadir(p.x, p.y);
        }

        private void Elipse(int n)
        {
            for (var i = 0; i < n; i++)
            {
                var angulo = 2.0 * Math.PI * i / n;
                // Angle 0 gives (0.5, 0.5), and the loop then runs counterclockwise around the
                // circle.
                Anadir(0.5 * Math.Cos(angulo), 0.5 + 0.5 * Math.Sin(angulo));
            }
        }

        /// <summary>Redonda abajo y apuntada arriba.</summary>
        private void Gota()
        {
            Anadir(-0.5, 0.15);
            Anadir(-0.30, 0);
            Anadir(0.30, 0);
            Anadir(0.5, 0.15);
            Anadir(0.34, 0.55);
            Anadir(0.12, 0.85);
            Anadir(0, 1);
            Anadir(-0.12, 0.85);
            Anadir(-0.34, 0.55);
        }

        /// <summary>Un ala con la base recta y la punta redondeada arriba.</summary>
        private void Ala()
        {
            Anadir(-0.5, 0);
            Anadir(0.5, 0.08);
            Anadir(0.42, 0.42);
            Anadir(0.16, 0.72);
            Anadir(-0.12, 0.92);
            Anadir(-0.34, 1);
            Anadir(-0.46, 0.86);
            Anadir(-0.40, 0.44);
        }

        private void Onda()
        {
            for (var i = 0; i <= 10; i++)
            {
                var t = i / 10.0;
                Anadir(-0.5 + t, 0.16 + 0.16 * Math.Sin(2.0 * Math.PI * t));
            }
            for (var i = 10; i >= 0; i--)
            {
                var t = i / 10.0;
                Anadir(-0.5 + t, 0.84 + 0.16 * Math.Sin(2.0 * Math.PI * t));
            }
        }

        /// <summary>Dos medios óvalos, uno abajo y otro arriba, unidos por los costados
        /// rectos.</summary>
        private void Capsula()
        {
            for (var i = 0; i <= 8; i++)
            {
                var angulo = Math.PI + Math.PI * i / 8.0;
                Anadir(0.5 * Math.Cos(angulo), 0.25 + 0.25 * Math.Sin(angulo));
            }
            for (var i = 0; i <= 8; i++)
            {
                var angulo = Math.PI * i / 8.0;
                Anadir(0.5 * Math.Cos(angulo), 0.75 + 0.25 * Math.Sin(angulo));
            }
        }

        /// <summary>Un perfil aerodinámico NACA de cuatro cifras, con el grosor escalado para que
        /// la figura tenga exacto el ancho que se le pida.</summary>
        private void Aerodinamico()
        {
            // Reparto en coseno: más puntos en la punta y en la cola.
            var mitad = new double[15];
            var maximo = 0.0;
            for (var i = 0; i <= 14; i++)
            {
                // Cosine spacing puts x between 0 and 1, with points bunched at both ends. mitad
                // holds the NACA four-digit thickness polynomial at each x, and maximo keeps its
                // peak.
                var x = 0.5 - 0.5 * Math.Cos(Math.PI * i / 14.0);
                mitad[i] = 0.2969 * Math.Sqrt(x) - 0.1260 * x - 0.3516 * x * x + 0.2843 * x * x * x -
                    0.1036 * x * x * x * x;
                if (mitad[i] > maximo) maximo = mitad[i];
            }
            // Dividing by maximo makes the widest point land at x = ±0.5. The right side runs from
            // i = 14 down to i = 0. At i = 14, x is 1, the polynomial sums to zero and Y is 0, so
            // the tail sits at (0, 0). At i = 0 the nose sits at (0, 1).
            for (var i = 14; i >= 0; i--)
            {
                var coseno = 0.5 - 0.5 * Math.Cos(Math.PI * i / 14.0);
                Anadir(0.5 * mitad[i] / maximo, 1.0 - coseno);
            }
            // The left side runs back down and skips i = 0 and i = 14, because the nose and the
            // tail are shared with the right side. That gives 15 + 13 = 28 points.
            for (var i = 1; i <= 13; i++)
            {
                var coseno = 0.5 - 0.5 * Math.Cos(Math.PI * i / 14.0);
                Anadir(-0.5 * mitad[i] / maximo, 1.0 - coseno);
            }
        }

        private void Lente()
        {
            for (var i = 0; i <= 12; i++)
            {
                var t = i / 12.0;
                Anadir(0.5 * Math.Sin(Math.PI * t), t);
            }
            for (var i = 11; i >= 1; i--)
            {
                var t = i / 12.0;
                Anadir(-0.5 * Math.Sin(Math.PI * t), t);
            }
        }

        /// <summary>Una lama curva: el eje se arquea hacia un lado y el grosor crece hacia el
        /// centro.</summary>
        private void LamaCurva()
        {
            // On the axis, -0.30 + 0.6·s, the half-width is 0.04 + 0.16·s. At t = 0.5 the axis is
            // at x = 0.30, so the slat spans 0.10 to 0.50. At both ends the axis is at -0.30, so
            // the slat spans -0.34 to -0.26.
            for (var i = 0; i <= 12; i++)
            {
                var t = i / 12.0;
                var s = Math.Sin(Math.PI * t);
                Anadir(-0.30 + 0.6 * s - (0.04 + 0.16 * s), t);
            }
            for (var i = 12; i >= 0; i--)
            {
                var t = i / 12.0;
                var s = Math.Sin(Math.PI * t);
                Anadir(-0.30 + 0.6 * s + (0.04 + 0.16 * s), t);
            }
        }

        /// <summary>Mete un punto nuevo en ese tramo.</summary>
        public bool Insertar(int indiceTras, double x, double y)
        {
            // When the section is full it refuses before clamping or touching the list, so a false
            // return leaves everything unchanged.
            if (Puntos.Count >= MaximoPuntos)
            {
                return false;
            }

            // The new point is clamped into the box, so Insertar never places a point outside it.
            x = Recortar(x, -0.5, 0.5);
            y = Recortar(y, 0, 1);

            // A negative index means after the last point, which is the closing edge from the last
            // point back to the first. Any other index is clamped to a valid point.
            var i = indiceTras < 0 ? Puntos.Count - 1 : indiceTras;
            i = Math.Max(0, Math.Min(Puntos.Count - 1, i));
            // The new point is smooth if either end of the edge it splits is smooth. Splitting a
            // curved edge therefore keeps it curved.
            var suave = Puntos.Count > 0 && (Puntos[i].Suave || Puntos[(i + 1) % Puntos.Count].Suave);
            // Inserting at i + 1 puts the point between i and i + 1. This is the same numbering
            // LadoMasCercano returns.
            Puntos.Insert(i + 1, new PuntoSeccion(x, y, suave));
            Plantilla = PlantillaSeccion.Libre;
            return true;
        }

        public bool Borrar(int indice)
        {
            // Refusing at the minimum means the polygon never drops below three points through
            // Borrar.
            if (Puntos.Count <= MinimoPuntos)
            {
                return false;
            }

            if (indice < 0 || indice >= Puntos.Count)
            {
                return false;
            }

            Puntos.RemoveAt(indice);
            Plantilla = PlantillaSeccion.Libre;
            return true;
        }

        public bool Mover(int indice, double x, double y)
        {
            if (indice < 0 || indice >= Puntos.Count)
            {
                return false;
            }

            // Both coordinates are clamped into the box. Nothing checks spacing from neighbouring
            // points here, so that is left to Valida.
            Puntos[indice].X = Recortar(x, -0.5, 0.5);
            Puntos[indice].Y = Recortar(y, 0, 1);
            Plantilla = PlantillaSeccion.Libre;
            return true;
        }

        public bool AlternarSuave(int indice)
        {
            if (indice < 0 || indice >= Puntos.Count)
            {
                return false;
            }

            Puntos[indice].Suave = !Puntos[indice].Suave;
            Plantilla = PlantillaSeccion.Libre;
            return true;
        }

        /// <summary>Índice del punto más cercano dentro de la tolerancia, o -1.</summary>
        public int MasCercano(double x, double y, double tolerancia)
        {
            var indice = -1;
            // Squared distances are compared, so no square root is needed. For example, a
            // tolerance of 0.05 means a point counts only if its squared distance is at most
            // 0.0025.
            var mejor = tolerancia * tolerancia;
            for (var i = 0; i < Puntos.Count; i++)
            {
                var dx = Puntos[i].X - x;
                var dy = Puntos[i].Y - y;
                var d = dx * dx + dy * dy;
                // Using <= lets a later point win a tie. If no point lies within the tolerance,
                // the result stays -1.
                if (d <= mejor)
                {
                    mejor = d;
                    indice = i;
                }
            }
            return indice;
        }

        /// <summary>Índice del tramo al que cae un punto, para meter ahí el nuevo.</summary>
        public int LadoMasCercano(double x, double y)
        {
            // On an empty list the loop never runs and the result is 0. Strict < lets the first
            // edge win a tie.
            var indice = 0;
            var mejor = double.MaxValue;
            for (var i = 0; i < Puntos.Count; i++)
            {
                var a = Puntos[i];
                // The modulo includes the closing edge from the last point back to the first, as
                // index Count - 1.
                var b = Puntos[(i + 1) % Puntos.Count];
                var d = DistanciaASegmento(x, y, a.X, a.Y, b.X, b.Y);
                if (d < mejor)
                {
                    mejor = d;
                    indice = i;
                }
            }
            return indice;
        }

        /// <summary>Refleja la mitad de la derecha sobre la izquierda, para una sección de pieza en
        /// forma de U o T que sale igual a los dos lados. Los puntos de la derecha se ordenan de
        /// abajo arriba y el reflejo se añade del revés, para que el contorno vuelva por la
        /// izquierda. Los puntos sobre el eje no se repiten.
        ///
        /// Se conserva si cada punto es suave o esquina, también en el reflejo.</summary>
        public void Simetrizar()
        {
            // Points with X exactly 0 count as the right half. The new order comes only from Y,
            // and OrderBy is stable, so equal Y values keep their old order.
            var derecha = Puntos.Where(p => p.X >= 0)
                .OrderBy(p => p.Y)
                .ToList();
            // With fewer than two points on the right, the section is left unchanged and Plantilla
            // stays as it was.
            if (derecha.Count < 2)
            {
                return;
            }

            Puntos.Clear();
            foreach (var punto in derecha) Puntos.Add(punto.Clonar());
            // The mirrored copies go on in reverse Y order so the outline returns down the left
            // side. For example, the box (-0.5,0) (0.5,0) (0.5,1) (-0.5,1) keeps (0.5,0) and
            // (0.5,1), then adds (-0.5,1) and (-0.5,0).
            for (var i = derecha.Count - 1; i >= 0; i--)
            {
                // Points on the axis appear only once, in the first loop, so no point is doubled.
                if (Math.Abs(derecha[i].X) < 1E-6)
                {
                    continue;
                }

                Puntos.Add(new PuntoSeccion(-derecha[i].X, derecha[i].Y, derecha[i].Suave));
            }
            Plantilla = PlantillaSeccion.Libre;
        }

        /// <summary>Área en unidades de la figura, sea o no simple. Un cruce se anula a sí mismo,
        /// y por eso hay que mirar también <see cref="SeCruza"/>, no solo el área.</summary>
        public double AreaNormalizada()
        {
            var area = 0.0;
            for (var i = 0; i < Puntos.Count; i++)
            {
                var a = Puntos[i];
                var b = Puntos[(i + 1) % Puntos.Count];
                // Shoelace sum over every edge, the closing one included. For the default box the
                // sum is 2, which gives an area of 1. For the triangle template the area is 0.5.
                area += a.X * b.Y - b.X * a.Y;
            }

            return Math.Abs(area) / 2.0;
        }

        /// <summary>Sentido en que están puestos los puntos, tal como están guardados.</summary>
        public bool EsHorario()
        {
            var area = 0.0;
            for (var i = 0; i < Puntos.Count; i++)
            {
                var a = Puntos[i];
                var b = Puntos[(i + 1) % Puntos.Count];
                area += a.X * b.Y - b.X * a.Y;
            }
            // The same sum as AreaNormalizada, without the absolute value. A negative total means
            // clockwise with Y pointing up. The default box sums to +2, so it is counterclockwise.
            return area < 0;
        }

        /// <summary>Los puntos en antihorario, copiados, para recorrer la figura siempre igual
        /// sin importar en qué sentido se hayan metido.</summary>
        public List<PuntoSeccion> Antihorario()
        {
            // Clones are returned, so callers can change them freely. A zero-area polygon counts
            // as not clockwise and is not reversed.
            var copia = Puntos.Select(p => p.Clonar()).ToList();
            if (EsHorario()) copia.Reverse();
            return copia;
        }

        /// <summary>Cada arista con sus puntos de control, en el mismo sentido que
        /// <see cref="Antihorario"/>.</summary>
        public List<TramoSuave> Tramos()
        {
            // Each PuntoUV carries the point's Suave flag, so TrazoSuave receives the corners and
            // smooth points in counterclockwise order.
            return TrazoSuave.Tramos(Antihorario().Select(p => new PuntoUV(p.X, p.Y, p.Suave))
                .ToList());
        }

        /// <summary>La silueta tocada por los ojos, muestreada como polígono, para tomarla sin
        /// llamar a TrazoSuave.</summary>
        public List<PuntoSeccion> Silueta(int pasosPorCurva = 8)
        {
            // The sampled points are built with the default constructor, so every point in the
            // silhouette has Suave false.
            return TrazoSuave.Muestrear(Tramos(), pasosPorCurva)
                .Select(p => new PuntoSeccion(p.U, p.V)).ToList();
        }

        public bool Valida()
        {
            if (Puntos.Count < 3)
            {
                return false;
            }

            // The box has area 1, so this rejects any figure covering less than 1 % of it.
            if (AreaNormalizada() < 0.010)
            {
                return false;
            }

            // Every edge is measured, the closing one included. Two neighbouring points closer
            // than 0.006 make the section invalid.
            for (var i = 0; i < Puntos.Count; i++)
            {
                var a = Puntos[i];
                var b = Puntos[(i + 1) % Puntos.Count];
                var dx = a.X - b.X;
                var dy = a.Y - b.Y;
                if (Math.Sqrt(dx * dx + dy * dy) < 0.006)
                {
                    return false;
                }
            }

            // This check is on the straight edges between the stored points, before any curve is
            // considered.
            if (SeCruza())
            {
                return false;
            }

            // Con curvas no basta con mirar los puntos: un ojo enorme se mete por donde no debe y un
            // ojo plano hunde la esquina. Se comprueba la silueta muestreada con TrazoSuave.
            if (!Puntos.Any(p => p.Suave))
            {
                return true;
            }

            // The silhouette is sampled with 6 steps per curve. It must not cross itself, and
            // every sample must stay within the box plus HolguraCurva, so |X| ≤ 0.53 and -0.03 ≤ Y
            // ≤ 1.03.
            var silueta = Silueta(6);
            if (Cruzado(silueta))
            {
                return false;
            }
            return silueta.All(p => Math.Abs(p.X) <= 0.5 + HolguraCurva &&
                p.Y >= -HolguraCurva && p.Y <= 1.0 + HolguraCurva);
        }

        /// <summary>True si algún lado atraviesa a otro.</summary>
        public bool SeCruza()
        {
            return Cruzado(Puntos);
        }

        private static bool Cruzado(IReadOnlyList<PuntoSeccion> puntos)
        {
            // Each edge i is tested only against edges starting at i + 2 or later, which skips the
            // neighbour that shares its end point.
            var n = puntos.Count;
            for (var i = 0; i < n; i++)
            {
                for (var j = i + 2; j < n; j++)
                {
                    // Edge 0 and the last edge share point 0, so that pair is also neighbours and
                    // is skipped. For a triangle this leaves no pair at all, and for four points
                    // it tests (0,2) and (1,3).
                    if (i == 0 && j == n - 1)
                    {
                        continue;
                    }

                    // Cortan only counts a proper crossing. Edges that merely touch at an end
                    // point or lie on the same line are not counted.
                    if (Cortan(puntos[i], puntos[(i + 1) % n], puntos[j], puntos[(j + 1) % n]))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Triangulación de la sección por orejas, para el relleno 3D. Cada triángulo son
        /// tres índices del vector antihorario, en sentido antihorario. Aguanta polígonos
        /// cóncavos siempre que sean simples.</summary>
        public static List<int[]> Triangular(IReadOnlyList<PuntoSeccion> antihorario)
        {
            // The triangles are indices into the input list. With fewer than three points the list
            // is returned empty. A simple polygon gives n - 2 triangles.
            var triangulos = new List<int[]>();
            var n = antihorario.Count;
            if (n < 3)
            {
                return triangulos;
            }

            var indices = Enumerable.Range(0, n).ToList();
            var intentos = 0;
            // Each successful pass removes one index, so at most n - 3 cuts happen. The n² cap
            // only guards the loop.
            while (indices.Count > 3 && intentos++ < n * n)
            {
                var cortado = false;
                for (var i = 0; i < indices.Count; i++)
                {
                    var anterior = indices[(i + indices.Count - 1) % indices.Count];
                    var actual = indices[i];
                    var siguiente = indices[(i + 1) % indices.Count];
                    var a = antihorario[anterior];
                    var b = antihorario[actual];
                    var c = antihorario[siguiente];
                    // A positive Orientacion is a left turn, which is convex only if the input
                    // really is counterclockwise. That is why the input must come from
                    // Antihorario.
                    if (Orientacion(a, b, c) <= 1e-12)
                    {
                        // No es una oreja: la punta es cóncava o plana.
                        continue;
                    }

                    // Y dentro no puede quedar ningún otro punto, o el triángulo sobrepasaría el
                    // contorno por donde hay una hendidura.
                    var libre = true;
                    foreach (var k in indices)
                    {
                        if (k == anterior || k == actual || k == siguiente)
                        {
                            continue;
                        }
                        // The inside test includes the edges, so a point lying exactly on the
                        // candidate triangle also blocks the ear.
                        if (DentroTriangulo(antihorario[k], a, b, c))
                        {
                            libre = false;
                            break;
                        }
                    }
                    if (!libre)
                    {
                        continue;
                    }

                    triangulos.Add(new[] { anterior, actual, siguiente });
                    // The tip of the ear is removed, and the search restarts from the front of the
                    // shrunken list.
                    indices.RemoveAt(i);
                    cortado = true;
                    break;
                }
                if (!cortado)
                {
                    // Un polígono que se cruza o encaja mal: mejor cerrarlo en abanico que un
                    // bucle eterno.
                    break;
                }
            }
            // Worked example with the box in counterclockwise order: the first ear is {3, 0, 1},
            // since point 2 lies outside it, and then {1, 2, 3} is left. The result is [3,0,1] and
            // [1,2,3].
            if (indices.Count == 3)
            {
                triangulos.Add(new[] { indices[0], indices[1], indices[2] });
            }
            else if (indices.Count > 3)
            {
                // Se queda en medio cuando nada se puede cortar: se cierra en abanico entre lo que
                // quedó.
                for (var i = 1; i < indices.Count - 1; i++)
                {
                    // The fan is anchored on the first remaining index and covers whatever is left
                    // when no ear can be found.
                    triangulos.Add(new[] { indices[0], indices[i], indices[i + 1] });
                }
            }
            return triangulos;
        }

        private static double Orientacion(PuntoSeccion a, PuntoSeccion b, PuntoSeccion c)
        {
            // Twice the signed area of triangle abc. It is positive when c lies to the left of the
            // direction from a to b.
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        private static bool DentroTriangulo(PuntoSeccion p, PuntoSeccion a, PuntoSeccion b,
            PuntoSeccion c)
        {
            var d1 = Orientacion(a, b, p);
            var d2 = Orientacion(b, c, p);
            var d3 = Orientacion(c, a, p);
            // Assumes a, b and c are counterclockwise. The -1e-12 tolerance makes points on the
            // edges count as inside.
            return d1 >= -1e-12 && d2 >= -1e-12 && d3 >= -1e-12;
        }

        private static bool Cortan(PuntoSeccion p1, PuntoSeccion p2,
            PuntoSeccion q1, PuntoSeccion q2)
        {
            var d1 = Orientacion(q1, q2, p1);
            var d2 = Orientacion(q1, q2, p2);
            var d3 = Orientacion(p1, p2, q1);
            var d4 = Orientacion(p1, p2, q2);
            // Each segment's end points must fall strictly on opposite sides of the other
            // segment's line, beyond 1e-12. A shared end point or a collinear overlap therefore
            // returns false.
            return ((d1 > 1e-12 && d2 < -1e-12) || (d1 < -1e-12 && d2 > 1e-12)) &&
                   ((d3 > 1e-12 && d4 < -1e-12) || (d3 < -1e-12 && d4 > 1e-12));
        }

        public SeccionPerfil Clonar()
        {
            // The constructor first builds the default box. The copy is then cleared and refilled
            // with clones, and Plantilla is copied as is, so the copy is fully independent of this
            // section.
            var copia = new SeccionPerfil();
            copia.Puntos.Clear();
            foreach (var punto in Puntos) copia.Puntos.Add(punto.Clonar());
            copia.Plantilla = Plantilla;
            return copia;
        }

        private static double Recortar(double v, double min, double max)
        {
            return v < min ? min : v > max ? max : v;
        }

        private static double DistanciaASegmento(double px, double py, double ax, double ay,
            double bx, double by)
        {
            var dx = bx - ax;
            var dy = by - ay;
            var longitud = dx * dx + dy * dy;
            // If the segment has almost no length, the distance to its first end is used instead
            // of dividing by zero.
            if (longitud <= 1e-12)
            {
                return Math.Sqrt((px - ax) * (px - ax) + (py - ay) * (py - ay));
            }
            // t is where the point projects onto the line, as a fraction of the segment. It is
            // clamped to [0, 1] so the nearest point stays on the segment. For example, (0, 0.5)
            // against (-0.5, 0)-(0.5, 0) gives t = 0.5 and a distance of 0.5.
            var t = ((px - ax) * dx + (py - ay) * dy) / longitud;
            t = Recortar(t, 0, 1);
            var qx = ax + t * dx;
            var qy = ay + t * dy;
            return Math.Sqrt((px - qx) * (px - qx) + (py - qy) * (py - qy));
        }
    }
}
