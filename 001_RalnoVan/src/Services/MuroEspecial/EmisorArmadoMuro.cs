/*
 * Turns a computed wall plan into Revit rebar. Armar computes the plan. If the plan has bars, it
 * deletes the bars tagged with Marca and the ties carrying the origin suffix that sit on this
 * wall's stem or footing, and then emits each planned bar. Section bars become one polyline set
 * repeated along the wall's X axis. Longitudinal bars are split into runs of evenly spaced points
 * and then into lapped commercial pieces between the end covers. Punto and Direccion convert plan
 * millimetres in the section's (U, V) frame to model feet through the wall transform. Crear makes,
 * lays out and tags every bar, updating the shared result counters and the two lists given to the
 * tie service.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Helpers;

namespace RalnoVan.Services.MuroEspecial
{
    /// <summary>
    ///     Materializa el plan del muro como armadura de Revit.
    ///     
    ///     Antes de crear nada borra la armadura marcada y los amarres que dejó una
    ///     corrida anterior en la pantalla o en la zapata. Las barras de sección se
    ///     crean como una polilínea distribuida a lo largo del muro; las
    ///     longitudinales, por corridas y en piezas comerciales con traslape.
    ///     Cada barra lleva la marca en sus comentarios y, si la configuración lo
    ///     pide, se colocan los amarres.
    ///     
    ///     Este servicio sí ESCRIBE al modelo.
    /// </summary>
    internal sealed class EmisorArmadoMuro
    {
        /// <summary>
        ///     Marca con que se reconoce la armadura puesta por la herramienta. Se
        ///     escribe en el parámetro comentarios de cada barra; borrar y repetir no
        ///     acumula, y la armadura sin la marca se respeta.
        /// </summary>
        public const string Marca = "TELVIVIO_MURO";

        /// <summary>
        ///     Marca en el DataId de cada amarre, para no confundirlo con un
        ///     directshape ajeno al modelo.
        /// </summary>
        private const string OrigenAmarre = ";origen=TELVIVIO_MURO";

        /// <summary>
        ///     El plan calcula en milímetros y Revit en pies, aquí y nada más aquí.
        /// </summary>
        private const double FtMm = 304.8;

        private readonly Document _doc;
        private readonly ArmadoMuroConfig _config;
        /// <summary>
        /// Resolves a rebar type from a bar's controlling group. A null answer makes Armar skip
        /// that bar without counting it as failed.
        /// </summary>
        private readonly Func<GrupoMuro, RebarBarType> _tipo;

        public EmisorArmadoMuro(Document doc, ArmadoMuroConfig config, Func<GrupoMuro, RebarBarType> tipo)
        {
            _doc    = doc;
            _config = config;
            _tipo   = tipo;
        }

        public void Armar(MuroDetectado muro, ResultadoMuro resultado)
        {
            var g = muro.Geometria;
            PlanMuro plan = PlanArmadoMuro.Calcular(g, _config);
            // An empty plan returns before anything is deleted, so a previous run's bars stay in
            // the model.
            if (plan.Barras.Count == 0)
                return;

            // Adds the number of old bars removed. Old ties are deleted as well but are not
            // counted.
            resultado.Reemplazadas += BorrarPrevias(muro);

            var cara  = new List<Rebar>();   // se amarran entre sí más adelante
            var libre = new List<Rebar>();

            int creadas = 0;
            foreach (BarraPlan barra in plan.Barras)
            {
                RebarBarType tipo = _tipo(barra.Controlador);
                if (tipo == null)
                    continue;

                // Groups for which EsDeZapata holds are hosted on the footing only when the wall
                // has one. Otherwise every bar is hosted on the stem.
                Element anfitrion = EsDeZapata(barra.Grupo) && muro.Zapata != null
                                        ? muro.Zapata
                                        : (Element)muro.Muro;

                // Seccion returns 1 or 0 for its single set, while Longitudinales returns how many
                // pieces it made. So creadas counts sets and pieces, not individual bars.
                creadas += barra.Forma == FormaBarra.Seccion
                                ? Seccion(muro, barra, tipo, anfitrion, resultado, cara)
                                : Longitudinales(muro, barra, tipo, anfitrion, resultado, libre);
            }

            if (_config.ConAmarres && creadas > 0)
            {
                // Snapshot of existing tie ids, so that only the DirectShapes added by the two
                // calls below receive the origin suffix that BorrarPrevias later requires.
                var antes = new HashSet<ElementId>(Amarres().Select(d => d.Id));
                WireTieService.Colocar(_doc, cara, libre, muro.Muro);
                // The second call passes the longitudinal bars alone, with an empty second list.
                WireTieService.Colocar(_doc, libre, Array.Empty<Rebar>(), muro.Muro);

                foreach (DirectShape nuevo in Amarres().Where(d => !antes.Contains(d.Id)))
                    nuevo.ApplicationDataId += OrigenAmarre;   // para BorrarPrevias
            }

            // The wall is counted only if at least one set or piece was made. Its weight comes
            // from the plan's totals for wall length, end cover, commercial length and lap rule,
            // not from the created bars.
            if (creadas > 0)
            {
                resultado.Muros++;
                resultado.PesoKg += plan.PesoKg(g.Largo, _config.RecExtremos,
                                                _config.LongitudComercial,
                                                d => PlanArmadoMuro.Traslape(d, _config));
            }
        }

        /// <summary>Grupos que van anfitriones de la zapata cuando la hay.</summary>
        private static bool EsDeZapata(GrupoMuro grupo)
        {
            // True for Baston and for any group whose integer value is from 6 to 13 inclusive.
            // Every other group stays on the stem.
            int n = (int)grupo;
            return grupo == GrupoMuro.Baston || (n >= 6 && n <= 13);
        }

        /// <summary>
        ///     Quita la armadura que puso una corrida anterior.
        ///     
        ///     Las barras se reconocen por la marca de los comentarios, y los amarres
        ///     por la marca de origen en su DataId; unas y otros sólo si su huésped
        ///     es la pantalla o la zapata de este muro. Las armaduras y los
        ///     directshape ajenos se respetan.
        /// </summary>
        private int BorrarPrevias(MuroDetectado muro)
        {
            // La armadura queda anfitriona de la pantalla o de la zapata, según el
            // grupo. Se mira a las dos.
            var anfitriones = new HashSet<long> { muro.Muro.Id.Valor() };
            // Without a footing, only the stem's id is searched.
            if (muro.Zapata != null) anfitriones.Add(muro.Zapata.Id.Valor());

            // A bar qualifies only if it is hosted on this stem or footing and its comments equal
            // Marca exactly, using an ordinal, case-sensitive comparison.
            var barras = new FilteredElementCollector(_doc).OfClass(typeof(Rebar))
                            .Cast<Rebar>()
                            .Where(r => anfitriones.Contains(r.GetHostId().Valor()))
                            .Where(r => string.Equals(
                                        r.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString(),
                                        Marca, StringComparison.Ordinal))
                            .Select(r => r.Id)
                            .ToList();

            // A tie must pass both the Amarres filter and the origin-suffix check, and its host
            // token must match one of the two hosts.
            var amarres = Amarres()
                            .Where(d => (d.ApplicationDataId ?? "").EndsWith(OrigenAmarre, StringComparison.Ordinal))
                            .Where(d => anfitriones.Contains(HostDeAmarre(d)))
                            .Select(d => d.Id)
                            .ToList();

            // When nothing is found, Delete is not called at all.
            if (barras.Count + amarres.Count == 0)
                return 0;

            try
            {
                // Bars and ties go in one Delete call. If it throws, the error is logged and 0 is
                // returned, so no replacements are recorded.
                _doc.Delete(barras.Concat(amarres).ToList());
            }
            catch (Exception ex)
            {
                Log.Debug("EmisorArmadoMuro.BorrarPrevias: " + ex.GetType().Name + ": " + ex.Message);
                return 0;
            }

            // Only bars are reported.
            return barras.Count;
        }

        /// <summary>
        ///     Amarres que pone esta herramienta: directshape con su ApplicationId y
        ///     un DataId que empieza en "Amarre|".
        /// </summary>
        private IEnumerable<DirectShape> Amarres()
            => new FilteredElementCollector(_doc).OfClass(typeof(DirectShape))
                .Cast<DirectShape>()
                .Where(d => d.ApplicationId == WireTieService.Aplicacion &&
                            (d.ApplicationDataId ?? "").StartsWith(WireTieService.Marca + "|", StringComparison.Ordinal));

        /// <summary>
        ///     Huésped en el octavo campo del registro que escribe WireTieService.
        /// </summary>
        private static long HostDeAmarre(DirectShape amarre)
        {
            // The record is "Amarre|amarre|class|gauge|diameter|m|kg|host|barras|ids", so
            // "Amarre|amarre|simple|16|1.650|0.350|0.007|12345|barras|7,8;origen=TELVIVIO_MURO"
            // yields 12345.
            string[] campos = (amarre.ApplicationDataId ?? "").Split('|');
            if (campos.Length > 7 &&
                long.TryParse(campos[7], NumberStyles.Integer,
                              CultureInfo.InvariantCulture, out long id))
                return id;
            // With no parsable host token the method returns -1, which BorrarPrevias compares
            // against this wall's host ids.
            return -1;
        }


        // ---- las dos coordenadas ------------------------------------------

        /// <summary>Un punto del plan en el marco del muro, a la abscisa x.</summary>
        private XYZ Punto(MuroDetectado muro, double x, PuntoMuro p)
        {
            SeccionLeida s = muro.Seccion;
            // U maps to the frame's Y axis, with SignoTierra choosing its direction and LibreBase
            // placing its zero. Example: LibreBase 0, SignoTierra -1 and U 300 give y = -300 /
            // 304.8 ≈ -0.984 ft.
            double y = (s.LibreBase + s.SignoTierra * p.U) / FtMm;
            double z = (s.Cero + p.V) / FtMm;
            // x arrives already in feet. OfPoint maps the frame point into model coordinates.
            return muro.Marco.OfPoint(new XYZ(x, y, z));
        }

        private XYZ Direccion(MuroDetectado muro, PuntoMuro d)
        {
            SeccionLeida s = muro.Seccion;
            // A direction has no offset, so only the sign of U is applied before the result is
            // normalized to a model-space unit vector.
            return (muro.Marco.BasisY * (s.SignoTierra * d.U)
                  + muro.Marco.BasisZ * d.V).Normalize();
        }


        // ---- transversales: en la sección ---------------------------------

        /// <summary>
        ///     Una barra de sección: la polilínea del plan en el plano de la
        ///     sección, distribuida a lo largo del muro.
        /// </summary>
        private int Seccion(MuroDetectado muro, BarraPlan barra, RebarBarType tipo,
                            Element anfitrion, ResultadoMuro resultado, List<Rebar> creadas)
        {
            // A polyline needs at least two points; with fewer, no bar is made.
            if (barra.Puntos.Count < 2)
                return 0;

            // Posición a lo largo del muro: recubrimiento de extremo, medio diámetro y desfase.
            double x = muro.X0 + (_config.RecExtremos + barra.Diametro / 2.0 + barra.Desfase) / FtMm;

            // Un tramo recto por cada par de puntos consecutivos.
            var curvas = new List<Curve>();
            for (int i = 0; i + 1 < barra.Puntos.Count; i++)
            {
                XYZ a = Punto(muro, x, barra.Puntos[i]);
                XYZ b = Punto(muro, x, barra.Puntos[i + 1]);
                // Every point shares the same x, so all segments lie in one section plane.
                // Segments shorter than 1e-3 ft (about 0.3 mm) are dropped so that repeated points
                // never become zero-length lines.
                if (a.DistanceTo(b) < 1e-3)
                    continue;
                curvas.Add(Line.CreateBound(a, b));
            }
            // If every segment was dropped, no bar is made.
            if (curvas.Count == 0)
                return 0;

            int cantidad = PlanArmadoMuro.Cantidad(muro.Geometria.Largo, _config.RecExtremos, barra);

            // The wall's X axis is the layout normal, so the polyline repeats along the wall at
            // the plan spacing. Example: RecExtremos 50, Diametro 16 and Desfase 0 put the first
            // bar (50 + 8) / 304.8 ≈ 0.19 ft past X0.
            return Crear(anfitrion, tipo, curvas, muro.Marco.BasisX,
                         cantidad, barra.Separacion / FtMm, resultado, creadas)
                       ? 1 : 0;
        }


        // ---- longitudinales: a lo largo del muro --------------------------

        /// <summary>
        ///     Por cada corrida del plan, piezas comerciales con traslape entre los
        ///     extremos del muro, distribuidas sobre los puntos de la corrida.
        /// </summary>
        private int Longitudinales(MuroDetectado muro, BarraPlan barra, RebarBarType tipo,
                                   Element anfitrion, ResultadoMuro resultado, List<Rebar> creadas)
        {
            // X0 and X1 are already in feet, and the end cover is converted from millimetres.
            double desde = muro.X0 + _config.RecExtremos / FtMm;
            double hasta = muro.X1 - _config.RecExtremos / FtMm;
            // A span under 0.1 ft (about 30 mm) makes nothing.
            if (hasta - desde < 0.1)
                return 0;

            // Lap length and commercial length are both converted to feet for Piezas.
            double vuelo = PlanArmadoMuro.Traslape(barra.Diametro, _config) / FtMm;
            double comercial = _config.LongitudComercial / FtMm;
            PuntoMuro adentro = Adentro(barra.Grupo);
            int barras = 0;

            foreach (var corrida in Corridas(barra.Puntos))
            {
                // Dirección de la corrida, de su primer punto al último.
                PuntoMuro dir = corrida.Count > 1
                                    ? (corrida[corrida.Count - 1] - corrida[0]).Unitario()
                                    : new PuntoMuro(0, 1);

                // Paso entre los dos primeros puntos de la corrida.
                double paso = corrida.Count > 1 ? corrida[0].Distancia(corrida[1]) : 0;

                // Se escalona sólo si el tramo no cabe en una pieza comercial.
                bool escalonar = hasta - desde > comercial && corrida.Count > 1;

                // Escalonada, la corrida va en dos tandas de puntos alternos, la
                // segunda corrida media pieza comercial.
                foreach ((int inicio, double corrimiento) in
                         escalonar
                             ? new[] { (0, 0.0), (1, comercial / 2) }
                             : new[] { (0, 0.0) })
                {
                    // Without staggering every point is taken. With staggering, batch 0 takes even
                    // indices and batch 1 odd ones, so five points give 0, 2, 4 and 1, 3.
                    var p = corrida.Where((_, i) => !escalonar || i % 2 == inicio).ToList();
                    if (p.Count == 0)
                        continue;

                    // The spacing comes only from the first two points of the run, and it doubles
                    // when points alternate. For example, a 150 mm step gives 300 / 304.8 ≈ 0.98
                    // ft.
                    double desfaseX = (escalonar ? 2 * paso : paso) / FtMm;

                    // Each tuple gives the start and end x, in feet, of one piece. The second
                    // staggered batch passes half a commercial length as its shift.
                    var piezas = PlanArmadoMuro.Piezas(desde, hasta, comercial, vuelo, corrimiento);
                    for (int k = 0; k < piezas.Count; k++)
                    {
                        // Las piezas impares se corren un diámetro hacia el concreto.
                        PuntoMuro dentro = p[0];
                        // The offset is applied in section millimetres before conversion, so
                        // adjacent pieces sit one bar diameter apart along Adentro.
                        if (k % 2 == 1)
                            dentro = dentro + adentro * barra.Diametro;

                        // Both ends use the same section point, so each piece runs along the
                        // frame's X axis.
                        XYZ ini = Punto(muro, piezas[k].Item1, dentro);
                        XYZ fin = Punto(muro, piezas[k].Item2, dentro);
                        var curvas = new List<Curve> { Line.CreateBound(ini, fin) };

                        // With several points the set is laid out along the run's direction. A
                        // single point uses the Z axis, and Crear then makes it a single bar
                        // because cantidad is 1.
                        XYZ normal = p.Count > 1 ? Direccion(muro, dir) : muro.Marco.BasisZ;

                        // One Rebar per piece carries every point of the batch, because cantidad
                        // is the batch's point count.
                        if (Crear(anfitrion, tipo, curvas, normal, p.Count, desfaseX, resultado, creadas))
                            barras++;
                    }
                }
            }

            return barras;
        }


        // ---- orientación y corridas ---------------------------------------

        /// <summary>
        ///     Hacia dónde queda el concreto según el grupo de la barra.
        /// </summary>
        private static PuntoMuro Adentro(GrupoMuro grupo)
        {
            // Vectors are in section units and are scaled by the bar diameter in Longitudinales.
            // Any group not listed pushes upward.
            switch (grupo)
            {
                case GrupoMuro.HorizontalTierra: return new PuntoMuro(-1, 0);
                case GrupoMuro.HorizontalLibre:  return new PuntoMuro(1, 0);
                case GrupoMuro.LongSuperior:     return new PuntoMuro(0, -1);
                default:                         return new PuntoMuro(0, 1);
            }
        }

        /// <summary>
        ///     Parte los puntos en corridas: un punto sigue en la corrida actual si
        ///     mantiene el paso de los anteriores y está a más de 1 mm del último.
        /// </summary>
        private static List<List<PuntoMuro>> Corridas(List<PuntoMuro> puntos)
        {
            var corridas = new List<List<PuntoMuro>>();
            List<PuntoMuro> actual = null;

            foreach (PuntoMuro q in puntos)
            {
                // The first point, and any point that breaks the pattern, starts a new run.
                if (actual != null && actual.Count >= 1)
                {
                    PuntoMuro ultimo = actual[actual.Count - 1];

                    // A run with one point accepts any next point. After that, the new point must
                    // repeat the previous step according to MismoPaso.
                    bool punto_doble = actual.Count == 1
                                    || MismoPaso(actual[actual.Count - 2], ultimo, q);

                    // A point within 1 mm of the last one also starts a new run. Example: (0,0),
                    // (0,150), (0,300), (200,300) gives a run of three points, then a run of one,
                    // because the last step is 200 mm, not 150.
                    if (punto_doble && ultimo.Distancia(q) > 1.0)
                    {
                        actual.Add(q);
                        continue;
                    }
                }
                actual = new List<PuntoMuro> { q };
                corridas.Add(actual);
            }

            // Empty input yields an empty list.
            return corridas;
        }

        /// <summary>
        ///     Que los tres puntos avancen con el mismo largo de paso, a 0.5 mm, y
        ///     sobre una misma línea.
        /// </summary>
        private static bool MismoPaso(PuntoMuro a, PuntoMuro b, PuntoMuro c)
        {
            PuntoMuro dato = b - a;
            PuntoMuro pedido = c - b;
            // Step lengths must agree within 0.5 mm.
            if (Math.Abs(dato.Largo - pedido.Largo) > 0.5)
                return false;

            // Paralelos o antiparalelos: el cruzado se anula con la proporción.
            double cruzado = dato.U * pedido.V - dato.V * pedido.U;
            // The cross product must be near zero, with a tolerance of half the step length, or
            // 0.5 for steps under 1 mm.
            return Math.Abs(cruzado) <= 0.5 * Math.Max(1, dato.Largo);
        }


        // ---- creación --------------------------------------------------

        /// <summary>
        ///     Una, o agrupadas a lo largo del muro con la cantidad y la separación
        ///     que fija el plan.
        /// </summary>
        private bool Crear(Element anfitrion, RebarBarType tipo, List<Curve> curvas,
                           XYZ normal, int cantidad, double separacion,
                           ResultadoMuro resultado, List<Rebar> creadas)
        {
            Rebar rebar = ArmaduraSegura.Crear(_doc, RebarStyle.Standard, tipo, null, null, anfitrion, normal.Normalize(), curvas,
                                  RebarHookOrientation.Right, RebarHookOrientation.Right, true, true);

            // A null result from ArmaduraSegura.Crear is counted as failed, and nothing is added
            // to the list.
            if (rebar == null)
            {
                resultado.Fallidas++;
                return false;
            }

            // The bar is added before layout and tagging, so it reaches the tie pass even if those
            // steps fail.
            creadas.Add(rebar);

            // Sobre la distribución, que es aparte de la creación: si falla se queda
            // una sola y no se tira la barra.
            try
            {
                // Only shape-driven bars get a layout here.
                RebarShapeDrivenAccessor acc = rebar.IsRebarShapeDriven()
                                                   ? rebar.GetShapeDrivenAccessor() : null;
                if (acc != null)
                {
                    // A set is made only with more than one bar and a spacing above 1e-4 ft.
                    // Otherwise the bar is set as single.
                    if (cantidad > 1 && separacion > 1e-4)
                    {
                        // The accessor's normal can point opposite to the requested one. The sign
                        // of the dot product tells SetLayoutAsNumberWithSpacing which side to grow
                        // the set toward, and the last two arguments keep both end bars.
                        bool mira = acc.Normal.DotProduct(normal) > 0;
                        acc.SetLayoutAsNumberWithSpacing(cantidad, separacion, mira, true, true);
                    }
                    else
                    {
                        acc.SetLayoutAsSingle();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug("EmisorArmadoMuro.Crear distribucion: " + ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                // Without the mark, a later run will not find or delete this bar. A failure here
                // is only logged.
                rebar.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(Marca);
            }
            catch (Exception ex)
            {
                Log.Debug("EmisorArmadoMuro.Marca: " + ex.GetType().Name + ": " + ex.Message);
            }

            // NumberOfBarPositions counts every bar in the set, and at least 1 is added.
            resultado.Barras += Math.Max(rebar.NumberOfBarPositions, 1);
            return true;
        }
    }
}
