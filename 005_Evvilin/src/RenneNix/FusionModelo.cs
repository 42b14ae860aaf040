/*
 * Merges a package of frames, areas, deleted ids, levels and loads into the analysis model that is
 * already open, so the same package can be sent again and again without stacking duplicates.
 * Comparar reads the model's frames and area names and only counts what would happen into a
 * Diferencias. Aplicar runs the real sequence: it picks a concrete, lays out stories on an empty
 * model and snapshots the existing objects. It then creates, moves, re-sections, adopts or deletes
 * each element, and finally fixes base points and sets diaphragms and loads. Both switch the model
 * to kN_m_C for the duration and restore the previous units in finally. Every error inside a step
 * goes to Fallo, so one bad element never stops the rest. Preparar is the separate call that opens
 * or unlocks a model before writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvilin.Bridge;
using CSiAPIv1;

namespace RenneNix
{
    // Actualiza el modelo ya abierto con la estructura superior traída de Revit: barras y
    // losas con su identificador, apoyos en la base y cargas. Si una barra ya está y se
    // mueve se reconecta (conservando cargas y propiedades), si cambia de sección se
    // reasigna, y si el modelo se abre sin nombres se aparea por geometría antes de crear
    // para no duplicar nada.
    //
    // Es lo que permite repetir el envío mientras se trabaja en Revit sin acumular
    // estructura: cada vez queda como la del momento.
    internal sealed class FusionModelo
    {
        // Distancia por debajo de la cual dos puntos se consideran el mismo.
        private const double Tolerancia = 0.005;

        /// <summary>
        /// Qué pasó con el modelo del puente al traer la estructura: se creó, se
        /// desbloqueó uno existente, sigue bloqueado con nombres, o ya estaba listo.
        /// </summary>
        public enum Estado
        {
            Listo,
            Creado,
            Desbloqueado,
            /// <summary>
            /// Preparar returns this without unlocking when the locked model already holds frames
            /// or areas, leaving the decision to the caller.
            /// </summary>
            Bloqueado
        }

        // Qué hay en el modelo y cuánto cambiaría, sin tocarlo: por nombre y, si no lo
        // trae, por geometría, para saber lo que ya existe aunque no traiga nombre.
        public sealed class Diferencias
        {
            // Barras que no están en el modelo.
            public int Nuevos;

            // Las que están con el mismo id pero en otra posición.
            public int Movidos;
            /// <summary>
            /// Named frames in the model whose stored section name differs, ignoring case, from the
            /// incoming one; a frame can count here and in Movidos at once.
            /// </summary>
            public int OtraSeccion;

            // Sin nombre conocido e igual a una que ya está en el modelo: se adoptará
            // esa en vez de sumar otra encima.
            public int Adoptados;

            // Losas/muros ya existentes cuyo contorno cambia.
            public int AreasCambiadas;

            // Están en el modelo y en Revit no: que no quede una suelta de un borrado.
            public int Quitados;
            /// <summary>
            /// Named frames or areas found with no move, no section change and no contour change.
            /// </summary>
            public int SinCambio;

            /// <summary>
            /// Number of loads in the package, taken as is; Comparar does not check them against
            /// loads already in the model.
            /// </summary>
            public int Cargas;

            // Las filas que explican los números.
            public List<string> Detalle = new List<string>();

            /// <summary>
            /// Se está tocando lo que ya había en el modelo.
            /// </summary>
            public bool TocaLoExistente => Movidos + OtraSeccion + AreasCambiadas + Quitados > 0;

            /// <summary>
            /// Joins only the non-zero counts. For example, Nuevos = 2 and SinCambio = 5 gives "2
            /// nuevos · 5 iguales". With everything zero it reads "sin cambios", and the unchanged
            /// count is appended after a middle dot rather than as one more item.
            /// </summary>
            public string Resumen
            {
                get
                {
                    var partes = new List<string>();
                    if (Nuevos > 0) partes.Add(Nuevos + " nuevos");
                    if (Movidos > 0) partes.Add(Movidos + " movidos");
                    if (OtraSeccion > 0) partes.Add(OtraSeccion + " con otra sección");
                    if (AreasCambiadas > 0) partes.Add(AreasCambiadas + " losas/muros cambiados");
                    if (Adoptados > 0) partes.Add(Adoptados + " adoptados");
                    if (Quitados > 0) partes.Add(Quitados + " borrados en Revit");
                    if (Cargas > 0) partes.Add(Cargas + " cargas");
                    if (partes.Count == 0) partes.Add("sin cambios");

                    return string.Join(", ", partes) + (SinCambio > 0 ? " · " + SinCambio + " iguales" : "");
                }
            }
        }

        // Barras del modelo: con nombre traido de Revit y las que no lo traen, que son
        // forasteras o estaban antes y se pueden adoptar en vez de duplicarlas.
        private sealed class Existente
        {
            /// <summary>
            /// The model name as read, which may or may not carry an id that BridgeModel.IdFromName
            /// recognises.
            /// </summary>
            public string Nombre = "";
            public string Seccion = "";
            /// <summary>
            /// First and second end coordinates, in metres while units are kN_m_C; MismaBarra
            /// compares them in either order.
            /// </summary>
            public double[] A = new double[3];
            public double[] B = new double[3];
        }

        /// <summary>
        /// Every read and write goes through this handle; apart from the per-call frame snapshot,
        /// nothing about the model is kept.
        /// </summary>
        private readonly cSapModel _modelo;
        /// <summary>
        /// Picks the story, diaphragm and area-section paths that differ between the two programs;
        /// elsewhere it only changes a message.
        /// </summary>
        private readonly bool _etabs;
        /// <summary>
        /// Maps a package material name to the model material actually used for it, fallbacks
        /// included, so each one is resolved once; it also holds the generic steel under its own
        /// name.
        /// </summary>
        private readonly Dictionary<string, string> _materiales = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names of sections already handled: frame sections by plain name and area sections with
        /// an "A|" prefix, so a frame section and an area section with the same name don't block
        /// each other.
        /// </summary>
        private readonly HashSet<string> _secciones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null until MaterialesModelo first reads the model; materials created later are added
        /// here as well.
        /// </summary>
        private HashSet<string> _materialesModelo;

        // El hormigón que se usa cuando la pieza no trae material.
        private string _material = "";
        /// <summary>
        /// Only the first failure's message is kept; later failures only raise Fallidos.
        /// </summary>
        private string PrimerError { get; set; } = "";
        /// <summary>
        /// Unnamed frames still free to be adopted. Each Aplicar refills it, and Barra shrinks it
        /// as it adopts them.
        /// </summary>
        private List<Existente> _sinNombre = new List<Existente>();

        // Catálogos de perfiles en los que se busca la sección por su nombre antes de
        // dibujarla como un rectángulo del tamaño de la pieza.
        private static readonly string[] Catalogos =
        {
            "AISC16.xml", "AISC15.xml", "AISC14.xml", "Euro.xml", "BSShapes2006.xml",
            "AISC16.pro", "AISC15.pro", "AISC14.pro", "Sections8.pro", "Euro.pro"
        };

        /// <summary>
        /// Only stores the handle and the flag; nothing is read from the model until Comparar,
        /// Preparar or Aplicar is called.
        /// </summary>
        public FusionModelo(cSapModel modelo, bool etabs)
        {
            _modelo = modelo;
            _etabs = etabs;
        }

        /// <summary>
        /// These counters are never reset, so calling Aplicar twice on one instance adds the second
        /// run's counts to the first.
        /// </summary>
        public int Creados { get; private set; }
        public int Actualizados { get; private set; }
        public int Adoptados { get; private set; }
        public int Quitados { get; private set; }
        public int Fallidos { get; private set; }
        public int Apoyos { get; private set; }
        public int LosasConDiafragma { get; private set; }

        /// <summary>
        /// Niveles dibujados desde Revit como pisos del modelo (solo en pisos).
        /// </summary>
        public int Pisos { get; private set; }

        /// <summary>
        /// Cargas de servicio de Revit que se aplicaron como cargas superficiales / lineales.
        /// </summary>
        public int Cargas { get; private set; }

        /// <summary>
        /// Format item {5} holds the optional stories, supports, diaphragm and load parts and is
        /// placed before {4}, the failure part, so errors always close the line. For example: "3
        /// nuevos, 1 actualizados, 0 adoptados, 0 quitados, 2 pisos, 1 con error (cargas: ...)".
        /// </summary>
        public string Resumen => string.Format(
            CultureInfo.CurrentCulture,
            "{0} nuevos, {1} actualizados, {2} adoptados, {3} quitados{5}{4}",
            Creados, Actualizados, Adoptados, Quitados,
            Fallidos > 0 ? ", " + Fallidos + " con error" + (PrimerError.Length > 0 ? " (" + PrimerError + ")" : "") : "",
            (Pisos > 0 ? ", " + Pisos + " pisos" : "") +
            (Apoyos > 0 ? ", " + Apoyos + " apoyos empotrados" : "") +
            (LosasConDiafragma > 0 ? ", " + LosasConDiafragma + " losas con diafragma rígido" : "") +
            (Cargas > 0 ? ", " + Cargas + " cargas CM/CV de Revit" : ""));

        /// <summary>
        /// Compara el paquete con lo que hay en el modelo sin tocar nada: por nombre y,
        /// si no lo trae, por geometría.
        /// </summary>
        public Diferencias Comparar(BridgeModel paquete)
        {
            // Loads are counted straight from the package, before any check on the model.
            var d = new Diferencias { Cargas = paquete.Cargas.Count };

            // Sin modelo todo es nuevo: no se abre uno solo para decir eso.
            if (!HayModelo())
            {
                // With no model, every frame and area counts as new, and no unit change or model
                // read is attempted.
                d.Nuevos = paquete.Frames.Count + paquete.Areas.Count;
                return d;
            }

            // kN_m_C makes the model's coordinates comparable with the package's. The previous
            // units are restored in finally even if a read throws, and only when they differ.
            eUnits unidades = _modelo.GetPresentUnits();
            _modelo.SetPresentUnits(eUnits.kN_m_C);
            try
            {
                // Snapshot of all model frames, keyed by name ignoring case; all matching below
                // uses this snapshot rather than fresh API calls.
                Dictionary<string, Existente> barras = LeerBarras();

                // Las que ya están y no traen nombre de Revit: son el modelo de quien
                // recibe o lo que le dejó el último envío. Se buscan las mismas antes de
                // crearlas.
                List<Existente> sinNombre = barras.Values.Where(x => BridgeModel.IdFromName(x.Nombre) == 0L).ToList();

                // Mismo criterio que Aplicar: si un área ya está se actualiza, no se duplica.
                HashSet<string> areasEnModelo = new HashSet<string>(Nombres(true), StringComparer.OrdinalIgnoreCase);

                foreach (BridgeFrame f in paquete.Frames)
                {
                    double[] a = { f.X1, f.Y1, f.Z1 }, b = { f.X2, f.Y2, f.Z2 };
                    // Only a positive id gives a name to look up; an id of 0 or less goes straight
                    // to geometric matching.
                    string nombre = f.Id > 0 ? BridgeModel.ObjectName(f.Id) : "";

                    if (nombre.Length > 0 && barras.TryGetValue(nombre, out var ex))
                    {
                        // Compared within the 0.005 tolerance per axis and in either end order, so
                        // a frame whose ends are only swapped is not counted as moved.
                        bool sePuso = !MismaBarra(ex.A, ex.B, a, b);
                        bool otraSeccion = !string.Equals(ex.Seccion, f.Section, StringComparison.OrdinalIgnoreCase);
                        if (sePuso) { d.Movidos++; Anotar(d, nombre + ": se mueve"); }
                        if (otraSeccion) { d.OtraSeccion++; Anotar(d, nombre + ": " + ex.Seccion + " -> " + f.Section); }
                        if (!sePuso && !otraSeccion) d.SinCambio++;
                    }
                    else if (sinNombre.Any(x => MismaBarra(x.A, x.B, a, b)))
                    {
                        // Here the unnamed match is only tested, not consumed, so two incoming
                        // frames with the same ends both count as adopted.
                        d.Adoptados++; // al aplicar se adopta la que hay, no se duplica
                    }
                    else
                    {
                        d.Nuevos++;
                    }
                }

                foreach (BridgeArea area in paquete.Areas)
                {
                    string nombre = area.Id > 0 ? BridgeModel.ObjectName(area.Id) : "";
                    // Areas are matched by name only; one without an id, or not in the model,
                    // counts as new, with no geometric adoption as frames have.
                    if (nombre.Length > 0 && areasEnModelo.Contains(nombre))
                    {
                        // MismoContorno also returns false when the model can't give the area's
                        // points, so such an area is reported as changed.
                        if (!MismoContorno(nombre, area)) { d.AreasCambiadas++; Anotar(d, nombre + ": cambia su contorno"); }
                        else d.SinCambio++;
                    }
                    else d.Nuevos++;
                }

                // Lo que se borró en Revit: si está como barra o área en el modelo hay
                // que quitarlo, porque de otra forma queda una suelta.
                foreach (long id in paquete.Deleted)
                {
                    string nombre = BridgeModel.ObjectName(id);
                    // A deleted id counts only if its name is still present as a frame or an area;
                    // ids already gone are ignored.
                    if (barras.ContainsKey(nombre) || areasEnModelo.Contains(nombre)) { d.Quitados++; Anotar(d, nombre + ": se borra"); }
                }
            }
            finally { if (unidades != eUnits.kN_m_C) _modelo.SetPresentUnits(unidades); }

            return d;
        }

        // Una fila por cambio, con tope para que un modelo muy distinto no llene la
        // pantalla: el conteo del resumen es el dato exacto, las filas son el muestreo.
        private static void Anotar(Diferencias d, string linea)
        {
            // Caps the rows at 40. With 55 moved frames, for example, Movidos is 55 but Detalle
            // holds only the first 40 rows, of whatever kinds came first.
            if (d.Detalle.Count < 40)
                d.Detalle.Add(linea);
        }

        // Deja el modelo listo para escribir en él: sin modelo lo abre de cero, y si está
        // bloqueado y vacío le quita el cerrojo.
        public Estado Preparar()
        {
            // An open model reports at least one coordinate system; with none, a blank model is
            // created in kN_m_C, the units the rest of the class works in.
            if (!HayModelo())
            {
                _modelo.InitializeNewModel(eUnits.kN_m_C);
                _modelo.File.NewBlank();
                return Estado.Creado;
            }

            // An unlocked model needs nothing more; the check for existing objects below applies
            // only to locked ones.
            if (!_modelo.GetModelIsLocked()) return Estado.Listo;

            // Con barras o áreas en el modelo mejor avisar que tocarlo a la fuerza.
            bool hayVinculo = Nombres(false).Length + Nombres(true).Length > 0;
            if (hayVinculo) return Estado.Bloqueado;

            // Only a locked model with no frames and no areas is unlocked here.
            _modelo.SetModelIsLocked(false);
            return Estado.Desbloqueado;
        }

        private bool HayModelo()
        {
            try
            {
                int n = 0;
                string[] nombres = Array.Empty<string>();
                // The coordinate-system list serves as a probe: a non-zero return code, a zero
                // count or any exception from the call all mean no model.
                return _modelo.CoordSys.GetNameList(ref n, ref nombres) == 0 && n > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Every caught error in the class ends here: Fallidos counts all of them, and PrimerError
        /// keeps the first reason for Resumen.
        /// </summary>
        private void Fallo(string motivo)
        {
            Fallidos++;
            if (PrimerError.Length == 0) PrimerError = motivo;
        }

        /// <summary>
        /// Runs the whole merge in a fixed order. Stories come before any frame or area, because
        /// PrepararPisos acts only on an empty model, and the frame snapshot is taken after them.
        /// Frames and areas are written before deletions, supports, diaphragms and loads, because
        /// those later steps read the points and object names the writes leave in the model.
        /// </summary>
        public void Aplicar(BridgeModel paquete)
        {
            eUnits unidades = _modelo.GetPresentUnits();
            _modelo.SetPresentUnits(eUnits.kN_m_C);

            try
            {
                // Resolved first because MaterialDe falls back to it for pieces without a defined
                // material.
                _material = MaterialConcreto();
                PrepararPisos(paquete);

                Dictionary<string, Existente> barras = LeerBarras();
                // Frames whose names carry no id are the adoption candidates; Barra removes each
                // one it adopts.
                _sinNombre = barras.Values.Where(x => BridgeModel.IdFromName(x.Nombre) == 0L).ToList();
                HashSet<string> areas = new HashSet<string>(Nombres(true), StringComparer.OrdinalIgnoreCase);

                // Los elementos de Revit sobrescriben; en un modelo abierto también era
                // la idea del envío, y con barras nombradas se reconocen y se mueven
                // conservando sus propiedades.
                foreach (BridgeFrame f in paquete.Frames) Barra(f, barras);
                foreach (BridgeArea a in paquete.Areas) Area(a, areas);
                // Deletions run after the additions, so an id that is both sent and deleted in the
                // same package ends up removed.
                foreach (long id in paquete.Deleted) Quitar(BridgeModel.ObjectName(id), barras, areas);

                // Base supports are read from every point in the model, including the ones just
                // created by frames and areas.
                AsignarApoyos();
                AsignarDiafragmas(paquete);
                AplicarCargas(paquete);

                // A refresh failure is ignored; the model itself is already updated.
                try { _modelo.View.RefreshView(0, false); }
                catch { }
            }
            finally
            {
                // Restored only when the caller's units differ, leaving the model in the units it
                // had before.
                if (unidades != eUnits.kN_m_C) _modelo.SetPresentUnits(unidades);
            }
        }

        // En ETABS los niveles de Revit pasan a ser pisos del modelo; sin ellos todo cae
        // en un solo piso. Solo se hace sobre un modelo vacío: si ya hay barras o áreas
        // los pisos no se rediseñan.
        private void PrepararPisos(BridgeModel paquete)
        {
            // Needs the _etabs path and at least two levels; with fewer there is nothing to split
            // into stories.
            if (!_etabs || paquete.Niveles.Count < 2) return;
            if (Nombres(false).Length + Nombres(true).Length > 0) return;

            PisosCsi pisos = PisosCsi.Desde(paquete.Niveles);
            // PisosCsi decides validity; an invalid set leaves the stories untouched and records
            // no failure.
            if (!pisos.Validos) return;

            try
            {
                // Locals are needed because properties can't be passed by ref.
                string[] nombres = pisos.Nombres;
                double[] alturas = pisos.Alturas;
                int n = nombres.Length;
                bool[] similar = new bool[n];
                // Every other per-story array is passed with false, "None" or zero for all
                // stories.
                string[] nombreSimilar = Enumerable.Repeat("None", n).ToArray();
                bool[] esSimple = new bool[n];
                double[] altura = new double[n];
                int[] esclavo = new int[n];

                int error = _modelo.Story.SetStories_2(pisos.Base, n, ref nombres, ref alturas,
                    ref similar, ref nombreSimilar, ref esSimple, ref altura, ref esclavo);
                // Pisos holds the number of stories only when the call succeeds.
                if (error == 0) Pisos = n; else Fallo("pisos: ETABS no aceptó los niveles de Revit");
            }
            catch (Exception e)
            {
                Fallo("pisos: " + e.Message);
            }
        }

        private void AsignarApoyos()
        {
            try
            {
                List<(string Nombre, double Z)> puntos = Puntos();
                // CotaBase picks the support elevation from all point elevations, and EnCota
                // returns the points that lie at it.
                double cota = ApoyosDiafragmas.CotaBase(puntos.Select(p => p.Z));
                foreach (string punto in ApoyosDiafragmas.EnCota(puntos, cota))
                {
                    bool[] existente = new bool[6];
                    // A point that already restrains any degree of freedom keeps its own
                    // restraint, so a pinned or custom support is not overwritten; if the read
                    // fails, the point is fixed.
                    if (_modelo.PointObj.GetRestraint(punto, ref existente) == 0
                        && existente != null && existente.Any(x => x)) continue;

                    // All six degrees of freedom are fixed: three translations and three
                    // rotations.
                    bool[] todos = { true, true, true, true, true, true };
                    // Apoyos counts only the assignments that succeed.
                    if (_modelo.PointObj.SetRestraint(punto, ref todos) == 0) Apoyos++;
                }
            }
            catch (Exception e)
            {
                Fallo("apoyos: " + e.Message);
            }
        }

        /// <summary>
        /// Hace las losas rígidas en su plano: cada nivel es un solo bloque que gira y se
        /// mueve al frente del sismo, en vez de un mar de nudos que cada uno se mueve por su
        /// lado.
        ///
        /// En ETABS esto se hace asignando el diafragma D1 (que se crea si falta) a las
        /// áreas de losa que aún no tienen uno.
        ///
        /// En SAP2000 el diafragma es de punto, asi que se crea con su eje y los puntos de la
        /// cota se le cuelgan.
        /// </summary>
        private void AsignarDiafragmas(BridgeModel paquete)
        {
            // Only horizontal non-wall areas with a positive id and Z coordinates qualify; the id
            // is required because the area is addressed by its ObjectName.
            List<BridgeArea> losas = paquete.Areas.Where(a => !a.IsWall && a.Id > 0 && a.Z != null && ApoyosDiafragmas.EsHorizontal(a.Z)).ToList();
            if (losas.Count == 0) return;

            try
            {
                if (_etabs)
                {
                    // D1 se crea si el modelo todavía no lo tiene.
                    int existentes = 0;
                    string[] lista = Array.Empty<string>();
                    _modelo.Diaphragm.GetNameList(ref existentes, ref lista);
                    // A null list is treated like a missing D1.
                    if (lista == null || !lista.Contains("D1", StringComparer.OrdinalIgnoreCase))
                        _modelo.Diaphragm.SetDiaphragm("D1", false);

                    foreach (BridgeArea losa in losas)
                    {
                        string nombre = BridgeModel.ObjectName(losa.Id);
                        string actual = "";

                        // An area already tied to a diaphragm other than "None" keeps it; only
                        // areas whose read fails or comes back empty or "None" get D1.
                        if (_modelo.AreaObj.GetDiaphragm(nombre, ref actual) != 0
                            || string.IsNullOrEmpty(actual) || string.Equals(actual, "None", StringComparison.OrdinalIgnoreCase))
                        {
                            if (_modelo.AreaObj.SetDiaphragm(nombre, "D1") == 0) LosasConDiafragma++;
                        }
                    }
                    return;
                }

                // On the other path, diaphragms are constraints on points: one per slab elevation,
                // named by NombreDiafragmaSap and acting about global Z.
                List<(string Nombre, double Z)> puntos = Puntos();
                foreach (double cota in ApoyosDiafragmas.CotasDeLosas(losas.Select(a => a.Z)))
                {
                    string diafragma = ApoyosDiafragmas.NombreDiafragmaSap(cota);
                    _modelo.ConstraintDef.SetDiaphragm(diafragma, eConstraintAxis.Z, "Global");

                    // Every model point that EnCota returns for that elevation is attached, not
                    // only the slab corners.
                    foreach (string punto in ApoyosDiafragmas.EnCota(puntos, cota))
                    {
                        // A fresh local for each call, because the argument is passed by ref.
                        string d = diafragma;
                        _modelo.PointObj.SetConstraint(punto, ref d);
                    }

                    // Counts the slabs whose mean Z lies within 0.01 of the elevation. Corners at
                    // 3.000, 3.004, 3.000 and 3.004, for example, average 3.002 and count toward
                    // 3.0. The count does not depend on the assignments succeeding.
                    LosasConDiafragma += losas.Count(a => Math.Abs(a.Z.Average() - cota) <= 0.01);
                }
            }
            catch (Exception e)
            {
                Fallo("diafragmas: " + e.Message);
            }
        }

        // Cargas de servicio que trajo la extracción de Revit: carga superficial sobre
        // las losas (CM/CV) y carga lineal sobre las barras. Se crean los patrones si no
        // existen y se asignan a nombre del identificador del elemento. Reintentar es
        // seguro: SetLoadUniform y SetLoadDistributed con ReplaceExisting = true
        // sustituyen la carga previa del mismo elemento sobre el mismo patron.
        private void AplicarCargas(BridgeModel paquete)
        {
            // With no loads, no patterns are touched; CM and CV are created only when something
            // will be loaded.
            if (paquete.Cargas.Count == 0) return;
            try
            {
                int total = 0;
                string[] existentes = Array.Empty<string>();
                _modelo.LoadPatterns.GetNameList(ref total, ref existentes);
                // A null list is treated as empty, so both patterns are then added.
                HashSet<string> patrones = new HashSet<string>(existentes ?? Array.Empty<string>(),
                    StringComparer.OrdinalIgnoreCase);

                // CM is added as a superimposed dead pattern and CV as live, both with a zero
                // self-weight multiplier; other pattern names used by a load are not created here.
                if (!patrones.Contains("CM"))
                    _modelo.LoadPatterns.Add("CM", eLoadPatternType.SuperDead, 0, true);
                if (!patrones.Contains("CV"))
                    _modelo.LoadPatterns.Add("CV", eLoadPatternType.Live, 0, true);

                // La primera carga de cada elemento y patrón sustituye la que hubiera;
                // las siguientes del mismo elemento se suman a ella.
                HashSet<string> yaCargados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (CargaPuente c in paquete.Cargas)
                {
                    // Loads without a positive id or value are skipped without counting as
                    // failures.
                    if (c.Id <= 0 || c.Valor <= 0) continue;
                    string nombre = BridgeModel.ObjectName(c.Id);

                    // HashSet.Add is true only the first time. With two CM loads on the same area,
                    // for example, the first replaces and the second adds on top, while a CV load
                    // on that area replaces on its own.
                    bool reemplazar = yaCargados.Add(nombre + "|" + c.Patron);

                    // Linear loads go on frames with the same value at both ends, from Desde to
                    // Hasta; every other load is a uniform area load.
                    int error = c.EsLineal
                        ? _modelo.FrameObj.SetLoadDistributed(nombre, c.Patron, 1,
                            10, c.Desde, c.Hasta, c.Valor, c.Valor,
                            "Global", true, reemplazar)
                        : _modelo.AreaObj.SetLoadUniform(nombre, c.Patron, c.Valor, 10, reemplazar);

                    // API errors are not recorded as failures; they only leave Cargas lower.
                    if (error == 0) Cargas++;
                }
            }
            catch (Exception e)
            {
                Fallo("cargas: " + e.Message);
            }
        }

        // Todos los puntos del modelo con su cota: aquí es donde viven los apoyos que trajo
        // Revit y los que se colgaron de las barras.
        private List<(string Nombre, double Z)> Puntos()
        {
            var puntos = new List<(string, double)>();
            int n = 0;
            string[] nombres = Array.Empty<string>();
            // An API error or a null list gives an empty list, which leaves no supports or
            // diaphragm points to assign.
            if (_modelo.PointObj.GetNameList(ref n, ref nombres) != 0 || nombres == null) return puntos;

            foreach (string nombre in nombres)
            {
                double x = 0, y = 0, z = 0;
                // Points whose coordinates can't be read are skipped.
                if (_modelo.PointObj.GetCoordCartesian(nombre, ref x, ref y, ref z, "Global") == 0)
                    puntos.Add((nombre, z));
            }

            return puntos;
        }

        // Barras del modelo con sus puntos, para saber si una que llega desde Revit ya
        // existe y moverla en vez de añadirla encima.
        private Dictionary<string, Existente> LeerBarras()
        {
            // Keys ignore case, matching how names are compared throughout the class.
            var barras = new Dictionary<string, Existente>(StringComparer.OrdinalIgnoreCase);

            int n = 0;
            string[] nombres = Array.Empty<string>(), secciones = Array.Empty<string>(), pisos = Array.Empty<string>(),
                p1 = Array.Empty<string>(), p2 = Array.Empty<string>();
            double[] x1 = Array.Empty<double>(), y1 = Array.Empty<double>(), z1 = Array.Empty<double>(),
                x2 = Array.Empty<double>(), y2 = Array.Empty<double>(), z2 = Array.Empty<double>(),
                ang = Array.Empty<double>(),
                ox1 = Array.Empty<double>(), ox2 = Array.Empty<double>(),
                oy1 = Array.Empty<double>(), oy2 = Array.Empty<double>(),
                oz1 = Array.Empty<double>(), oz2 = Array.Empty<double>();
            int[] cardinal = Array.Empty<int>();

            // GetAllFrames fills parallel arrays indexed by frame, and only the names, sections
            // and end coordinates are kept. Any failure returns an empty snapshot, which makes
            // every incoming frame look new.
            if (_modelo.FrameObj.GetAllFrames(ref n, ref nombres, ref secciones, ref pisos,
                    ref p1, ref p2,
                    ref x1, ref y1, ref z1, ref x2, ref y2, ref z2,
                    ref ang, ref ox1, ref ox2, ref oy1, ref oy2, ref oz1, ref oz2,
                    ref cardinal, "Global") != 0 || nombres == null) return barras;

            // A repeated name overwrites the earlier entry.
            for (int i = 0; i < n; i++)
                barras[nombres[i]] = new Existente
                {
                    Nombre = nombres[i],
                    Seccion = secciones[i],
                    A = new[] { x1[i], y1[i], z1[i] },
                    B = new[] { x2[i], y2[i], z2[i] },
                };

            return barras;
        }

        /// <summary>
        /// Tries three outcomes in order: update the model frame with the same name, adopt an
        /// unnamed model frame with the same ends, or add a new one. In every case the section is
        /// ensured first.
        /// </summary>
        private void Barra(BridgeFrame f, Dictionary<string, Existente> barras)
        {
            try
            {
                double[] puntosA = { f.X1, f.Y1, f.Z1 };
                double[] puntosB = { f.X2, f.Y2, f.Z2 };
                string nombre = f.Id > 0 ? BridgeModel.ObjectName(f.Id) : "";

                // Runs even for existing frames, so a section the model lacks is defined before
                // SetSection or AddByCoord refers to it.
                Seccion(f.Section, f.Depth, f.Width, f.PerfilAcero, MaterialDe(f.Material, f.PerfilAcero));

                // Ya está en el modelo: se mueve y se reconecta en vez de añadir otra
                // encima, que es lo que dejaba perfiles metidos unos dentro de otros.
                if (nombre.Length > 0 && barras.TryGetValue(nombre, out var ex))
                {
                    // Only a real move reconnects; ends that match in reverse order are left
                    // alone.
                    if (!MismaBarra(ex.A, ex.B, puntosA, puntosB))
                        Reconectar(nombre, puntosA, puntosB);

                    if (!string.Equals(ex.Seccion, f.Section, StringComparison.OrdinalIgnoreCase))
                        _modelo.FrameObj.SetSection(nombre, f.Section);
                    // A zero angle leaves the frame's current local axes as they are.
                    if (Math.Abs(f.Angle) > 1e-6) _modelo.FrameObj.SetLocalAxes(nombre, f.Angle);

                    // Counted as updated even when nothing differed.
                    Actualizados++;
                    return;
                }

                // Dos fuentes pueden haber abierto este mismo modelo sin nombres de
                // Revit: si esta barra ya está, se adopta la que hay en vez de poner otra.
                var igual = _sinNombre.FirstOrDefault(x => MismaBarra(x.A, x.B, puntosA, puntosB));
                if (igual != null)
                {
                    // Removed so that the same unnamed frame can't be adopted by a second incoming
                    // frame.
                    _sinNombre.Remove(igual);
                    // The adopted frame takes the id name only when there is one and the rename
                    // succeeds; the snapshot is then re-keyed so later lookups and deletions find
                    // it under that name.
                    if (nombre.Length > 0 && _modelo.FrameObj.ChangeName(igual.Nombre, nombre) == 0)
                    {
                        barras.Remove(igual.Nombre);
                        igual.Nombre = nombre;
                        barras[nombre] = igual;
                    }
                    // If there was no id or the rename failed, the section is set under the old
                    // name.
                    _modelo.FrameObj.SetSection(igual.Nombre, f.Section);
                    Adoptados++;
                    return;
                }

                string nuevo = "";
                // An empty nombre lets the program choose the name, which comes back in nuevo.
                int error = _modelo.FrameObj.AddByCoord(f.X1, f.Y1, f.Z1, f.X2, f.Y2, f.Z2, ref nuevo, f.Section, nombre);
                if (error != 0) { Fallo("barra " + (nombre.Length > 0 ? nombre : "sin id") + ": código " + error); return; }

                if (Math.Abs(f.Angle) > 1e-6) _modelo.FrameObj.SetLocalAxes(nuevo, f.Angle);

                // Recorded in the snapshot, so a later frame in the same package with the same id
                // is treated as existing rather than added again.
                barras[nuevo] = new Existente { Nombre = nuevo, Seccion = f.Section, A = puntosA, B = puntosB };
                Creados++;
            }
            catch (Exception e)
            {
                Fallo(e.Message);
            }
        }

        // Reconecta una barra a los puntos donde quedó en Revit, conservando sus cargas.
        private void Reconectar(string nombre, double[] a, double[] b)
        {
            // Each end is created at its coordinates or merged with a point already there. If
            // either point can't be obtained, the frame stays where it was, and no failure is
            // recorded.
            string p1 = Punto(a), p2 = Punto(b);
            if (p1.Length > 0 && p2.Length > 0)
                _modelo.EditFrame.ChangeConnectivity(nombre, p1, p2);
        }

        // Punto en unas coordenadas, o el que ya hay ahí.
        private string Punto(double[] p)
        {
            var nuevo = "";
            // The final false lets the program merge with a point already at that spot, so
            // reconnected frames share joints; any error returns "".
            return _modelo.PointObj.AddCartesian(p[0], p[1], p[2], ref nuevo, "", "Global", false) == 0 ? nuevo : "";
        }

        /// <summary>
        /// A per-axis test, not a distance: (0,0,0) and (0.004,0.004,0.004) count as equal,
        /// although they are about 0.0069 apart.
        /// </summary>
        private static bool Igual(double[] a, double[] b) =>
            Math.Abs(a[0] - b[0]) <= Tolerancia && Math.Abs(a[1] - b[1]) <= Tolerancia && Math.Abs(a[2] - b[2]) <= Tolerancia;

        /// <summary>
        /// Accepts both end orders; a frame from (0,0,0) to (0,0,3), for example, equals a model
        /// frame from (0,0,3) to (0,0,0).
        /// </summary>
        private static bool MismaBarra(double[] a1, double[] a2, double[] b1, double[] b2) =>
            (Igual(a1, b1) && Igual(a2, b2)) || (Igual(a1, b2) && Igual(a2, b1));

        // Nombres de las áreas o de las barras que ya hay en el modelo.
        private string[] Nombres(bool areas)
        {
            int n = 0;
            string[] nombres = Array.Empty<string>();
            // One helper for both object kinds; an error or a null list yields an empty array, so
            // callers can count without checks.
            int error = areas ? _modelo.AreaObj.GetNameList(ref n, ref nombres) : _modelo.FrameObj.GetNameList(ref n, ref nombres);
            return error == 0 && nombres != null ? nombres : Array.Empty<string>();
        }

        /// <summary>
        /// Creates or updates one slab or wall by its id name; unlike frames, areas are never
        /// adopted by geometry.
        /// </summary>
        private void Area(BridgeArea a, HashSet<string> areas)
        {
            try
            {
                // SAP exige al menos tres puntos para dibujar una losa.
                if (a.X == null || a.X.Length < 3) return;
                string nombre = a.Id > 0 ? BridgeModel.ObjectName(a.Id) : "";
                // The section is resolved, and created if needed, before either branch uses it.
                string seccion = SeccionArea(a);

                // Ya está: se actualiza en sitio, conservando cargas y la numeración.
                if (nombre.Length > 0 && areas.Contains(nombre))
                {
                    // Reconnects only when the set of vertices differs; otherwise the area keeps
                    // its points.
                    if (!MismoContorno(nombre, a))
                    {
                        string[] puntos = new string[a.X.Length];
                        for (int i = 0; i < puntos.Length; i++)
                        {
                            puntos[i] = Punto(new[] { a.X[i], a.Y[i], a.Z[i] });
                            // One vertex that can't be created aborts the update with a failure,
                            // leaving both the old contour and the old property.
                            if (puntos[i].Length == 0) { Fallo("área " + nombre + ": nudo"); return; }
                        }
                        _modelo.EditArea.ChangeConnectivity(nombre, puntos.Length, ref puntos);
                    }
                    // The property is reassigned even when the contour is unchanged, so a change
                    // of thickness alone still reaches the model.
                    _modelo.AreaObj.SetProperty(nombre, seccion);
                    Actualizados++;
                    return;
                }

                string nuevo = "";
                double[] x = a.X, y = a.Y, z = a.Z;
                // x, y and z are locals because the arrays go by ref, which properties can't.
                int error = _modelo.AreaObj.AddByCoord(x.Length, ref x, ref y, ref z, ref nuevo, seccion, nombre);
                if (error != 0) { Fallo("área " + (nombre.Length > 0 ? nombre : "sin id") + ": código " + error); return; }

                // Added so that deletions later in the same call can find the new name.
                areas.Add(nuevo);
                Creados++;
            }
            catch (Exception e)
            {
                Fallo(e.Message);
            }
        }

        // El contorno que ya hay en el modelo para el mismo elemento: si cambia en Revit
        // hay que mover el área.
        private bool MismoContorno(string nombre, BridgeArea a)
        {
            int n = 0;
            string[] puntos = Array.Empty<string>();
            // Returns false when the points can't be read, so the caller treats the area as
            // changed.
            if (_modelo.AreaObj.GetPoints(nombre, ref n, ref puntos) != 0 || puntos == null) return false;
            // A different vertex count is a different contour, as when a slab goes from four
            // corners to five.
            if (n != a.X.Length) return false;

            var existentes = new List<double[]>();
            foreach (string p in puntos)
            {
                double x = 0, y = 0, z = 0;
                _modelo.PointObj.GetCoordCartesian(p, ref x, ref y, ref z, "Global");
                existentes.Add(new[] { x, y, z });
            }

            // Mismo conjunto de puntos, en cualquier orden: el orden puede no coincidir
            // aunque el contorno sea el mismo.
            for (int i = 0; i < a.X.Length; i++)
            {
                var buscado = new[] { a.X[i], a.Y[i], a.Z[i] };
                // Each incoming vertex must match some model vertex within the tolerance. With
                // equal counts this ignores start point and direction, so a square listed from
                // another corner still matches.
                if (!existentes.Any(x => Igual(x, buscado))) return false;
            }

            return true;
        }

        private void Quitar(string nombre, Dictionary<string, Existente> barras, HashSet<string> areas)
        {
            try
            {
                // The name is tried as a frame first. If it isn't in the snapshot, or deleting the
                // frame fails, it is tried as an area, and a name found in neither is ignored.
                // Taking it out of the snapshot also stops it from being matched again.
                if (barras.Remove(nombre) && _modelo.FrameObj.Delete(nombre) == 0) Quitados++;
                else if (areas.Remove(nombre) && _modelo.AreaObj.Delete(nombre) == 0) Quitados++;
            }
            catch (Exception e)
            {
                Fallo(e.Message);
            }
        }

        /// <summary>
        /// Returns the first concrete material in the model. Only when there is none, or the list
        /// can't be read, is ConcretoPorDefecto created, and its name is returned even if creating
        /// it failed.
        /// </summary>
        private string MaterialConcreto()
        {
            // El que ya está en el modelo manda: así el hormigón de la maqueta se reparte
            // en vez de crear uno nuevo por cada pieza.
            int con = 0;
            string[] hay = Array.Empty<string>();
            try
            {
                if (_modelo.PropMaterial.GetNameList(ref con, ref hay, eMatType.Concrete) == 0
                    && hay != null && hay.Length > 0) return hay[0];
            }
            catch { }

            try { _modelo.PropMaterial.SetMaterial(ConcretoPorDefecto, eMatType.Concrete); }
            catch { }
            return ConcretoPorDefecto;
        }

        /// <summary>
        /// Ensures a frame section exists under nombre. The name is marked as handled before any
        /// work, so it is tried only once per instance, even if that attempt fails.
        /// </summary>
        private void Seccion(string nombre, double peralte, double ancho, bool perfil, string material)
        {
            if (string.IsNullOrEmpty(nombre) || _secciones.Contains(nombre)) return;
            _secciones.Add(nombre);

            int n = 0;
            string[] existentes = Array.Empty<string>();
            try
            {
                // Si el modelo ya trae una sección con este nombre —porque venía abierto y
                // se está actualizando— se conserva la suya: puede estar ajustada a mano y,
                // sobre todo, se la pueden repartir muchas barras.
                _modelo.PropFrame.GetNameList(ref n, ref existentes);
                if (existentes != null && existentes.Contains(nombre, StringComparer.OrdinalIgnoreCase)) return;

                // Un perfil de acero se busca por su nombre en los catálogos del programa;
                // si no está, queda un rectángulo equivalente.
                if (perfil)
                {
                    foreach (string catalogo in Catalogos)
                    {
                        // Catalogs are tried in the listed order and the first successful import
                        // wins; an exception from one catalog just moves on to the next.
                        try { if (_modelo.PropFrame.ImportProp(nombre, material, catalogo, nombre) == 0) return; }
                        catch { }
                    }

                    // The failure is recorded, but execution falls through to the rectangle, so
                    // the frame still gets a section under the same name.
                    Fallo("perfil " + nombre + ": no está en los catálogos de " + (_etabs ? "ETABS" : "SAP2000") + ", se usa un rectángulo equivalente");
                }

                // A missing or non-positive dimension defaults to 0.30; depth 0.45 and width 0,
                // for example, gives 0.45 by 0.30.
                _modelo.PropFrame.SetRectangle(nombre, material,
                    peralte > 0 ? peralte : 0.30, ancho > 0 ? ancho : 0.30);
            }
            catch (Exception e)
            {
                Fallo("sección " + nombre + ": " + e.Message);
            }
        }

        // Hormigón que se crea si el modelo no trae ninguno.
        private const string ConcretoPorDefecto = "TELVIVIO_Concreto";

        // Acero para las piezas de perfil sin material definido.
        private const string AceroPorDefecto = "TELVIVIO_Acero_A36";

        // Materiales que ya hay en el modelo, leídos una sola vez.
        private HashSet<string> MaterialesModelo()
        {
            // Read once per instance; materials created later are added to the set by MaterialDe
            // and AceroGenerico instead of reading the model again.
            if (_materialesModelo != null) return _materialesModelo;

            _materialesModelo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                int n = 0;
                string[] nombres = Array.Empty<string>();
                // A failed read leaves the set empty, so every named material will be attempted as
                // new.
                if (_modelo.PropMaterial.GetNameList(ref n, ref nombres) == 0 && nombres != null)
                    foreach (string m in nombres) _materialesModelo.Add(m);
            }
            catch { }
            return _materialesModelo;
        }

        /// <summary>
        /// Undefined materials fall back to the generic steel for profiles or to the model's
        /// concrete otherwise. Defined ones are taken from the cache, reused from the model by
        /// name, or created with their given properties.
        /// </summary>
        private string MaterialDe(MaterialPuente m, bool perfil)
        {
            if (m == null || !m.Definido) return perfil ? AceroGenerico() : _material;

            // Cached results include fallbacks, so a material that failed once is not retried.
            if (_materiales.TryGetValue(m.Nombre, out string puesto)) return puesto;

            string nombre = m.Nombre;

            // Un material que ya existe en el modelo con ese nombre se reutiliza; si no,
            // se crea con sus propiedades.
            if (!MaterialesModelo().Contains(nombre))
            {
                try
                {
                    // Only Tipo "S" is treated as steel; any other value becomes concrete.
                    bool acero = m.Tipo == "S";
                    if (_modelo.PropMaterial.SetMaterial(nombre, acero ? eMatType.Steel : eMatType.Concrete) != 0)
                        throw new InvalidOperationException("SetMaterial");

                    if (m.PesoKNm3 > 0) _modelo.PropMaterial.SetWeightAndMass(nombre, 1, m.PesoKNm3);
                    // A given modulus wins; otherwise concrete with a strength gets one derived
                    // from it. For example, 28000 kPa gives 4700 × √28 ≈ 24870, times 1000 ≈
                    // 24,870,000 kPa. A missing Poisson ratio defaults to 0.3 for steel and 0.2
                    // for concrete.
                    if (m.ElasticidadKPa > 0)
                        _modelo.PropMaterial.SetMPIsotropic(nombre, m.ElasticidadKPa, m.Poisson > 0 ? m.Poisson : (acero ? 0.3 : 0.2), acero ? 1.17E-05 : 9.9E-06);
                    else if (!acero && m.ResistenciaKPa > 0)
                        _modelo.PropMaterial.SetMPIsotropic(nombre, 4700 * Math.Sqrt(m.ResistenciaKPa / 1000.0) * 1000.0, 0.2, 9.9E-06);
                    if (m.ResistenciaKPa > 0)
                    {
                        // Cedencia y ruptura: un acero sin estos límites no lo lee el diseño.
                        if (acero)
                        {
                            // Ultimate strength is 1.3 times yield, and each expected value is 1.1
                            // times its base. A yield of 250000 kPa gives an ultimate of 325000
                            // and expected values of 275000 and 357500 kPa.
                            double ultimo = m.ResistenciaKPa * 1.3;
                            _modelo.PropMaterial.SetOSteel_1(nombre, m.ResistenciaKPa, ultimo, m.ResistenciaKPa * 1.1, ultimo * 1.1, 1, 1, 0.02, 0.1, 0.2, -0.1);
                        }
                        else _modelo.PropMaterial.SetOConcrete_1(nombre, m.ResistenciaKPa, false, 0, 1, 2, 0.0022, 0.0052, -0.1);
                    }
                    MaterialesModelo().Add(nombre);
                }
                catch (Exception e)
                {
                    // Any failing step records the failure and maps this package material to the
                    // generic steel or the model concrete, even if SetMaterial had already created
                    // it.
                    Fallo("material " + nombre + ": " + e.Message);
                    nombre = m.Tipo == "S" ? AceroGenerico() : _material;
                }
            }

            // Keyed by the package name, so every later piece with the same material reuses this
            // result.
            _materiales[m.Nombre] = nombre;
            return nombre;
        }

        // El acero A36 de las piezas de perfil sin material definido.
        private string AceroGenerico()
        {
            // Cached under its own name after the first call, so the model is queried and written
            // at most once per instance.
            if (_materiales.TryGetValue(AceroPorDefecto, out string puesto)) return puesto;

            try
            {
                // An existing material with this name is reused as is; the fixed properties are
                // set only when creating it.
                if (!MaterialesModelo().Contains(AceroPorDefecto))
                {
                    _modelo.PropMaterial.SetMaterial(AceroPorDefecto, eMatType.Steel);
                    _modelo.PropMaterial.SetWeightAndMass(AceroPorDefecto, 1, 76.97);
                    _modelo.PropMaterial.SetMPIsotropic(AceroPorDefecto, 1.99947979E+08, 0.3, 1.17E-05);

                    // Fy, Fu y sus valores esperados: sin estos límites un acero no lo lee
                    // el diseño.
                    _modelo.PropMaterial.SetOSteel_1(AceroPorDefecto, 248211, 399896, 372317, 439885, 1, 1, 0.02, 0.1, 0.2, -0.1);

                    MaterialesModelo().Add(AceroPorDefecto);
                }
            }
            catch { }

            // Cached and returned even if creation threw, since those exceptions are swallowed.
            _materiales[AceroPorDefecto] = AceroPorDefecto;
            return AceroPorDefecto;
        }

        // Losa o muro por su espesor. Si no viene el espesor, el nombre de la sección
        // basta cuando el modelo ya la tiene.
        private string SeccionArea(BridgeArea a)
        {
            // Thickness defaults to 0.20 when not positive. A wall of 0.15 with no section name
            // becomes "TELVIVIO_Muro_150mm", and a slab with neither becomes "TELVIVIO_Losa_200mm".
            double espesor = a.Thickness > 0 ? a.Thickness : 0.20;
            string nombre = !string.IsNullOrWhiteSpace(a.Section) ? a.Section
                : (a.IsWall ? "TELVIVIO_Muro_" : "TELVIVIO_Losa_") + Math.Round(espesor * 1000).ToString(CultureInfo.InvariantCulture) + "mm";

            // With no thickness, a section name already in the model is used as is, without
            // creating or caching it; with a thickness it goes through creation, which still skips
            // existing names.
            if (a.Thickness <= 0 && !string.IsNullOrWhiteSpace(a.Section) && ExisteSeccionArea(a.Section)) return a.Section;

            // The "A|" prefix keeps area keys apart from frame section names in the shared
            // _secciones set.
            string clave = "A|" + nombre;
            if (_secciones.Contains(clave)) return nombre;
            _secciones.Add(clave);

            // Material resolution for a section runs only the first time its name is seen.
            CrearSeccionArea(nombre, espesor, a.IsWall, MaterialDe(a.Material, false));
            return nombre;
        }

        private bool ExisteSeccionArea(string nombre)
        {
            try
            {
                int n = 0;
                string[] existentes = Array.Empty<string>();
                _modelo.PropArea.GetNameList(ref n, ref existentes, 0);
                // Returns false when the list can't be read, so creation is then attempted.
                return existentes != null && existentes.Contains(nombre, StringComparer.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private void CrearSeccionArea(string nombre, double espesor, bool muro, string material)
        {
            try
            {
                // An existing section is never redefined, so one tuned by hand in the model stays
                // as it was.
                if (ExisteSeccionArea(nombre)) return;

                // En SAP2000 losa y muro son la misma sección de cáscara.
                if (!_etabs) _modelo.PropArea.SetShell_1(nombre, 1, true, material, 0, espesor, espesor);
                else if (muro) _modelo.PropArea.SetWall(nombre, eWallPropType.Specified, eShellType.ShellThin, material, espesor);
                else _modelo.PropArea.SetSlab(nombre, eSlabType.Slab, eShellType.ShellThin, material, espesor);
            }
            catch (Exception e)
            {
                // The failure is recorded, but SeccionArea still returns the name and the area is
                // given it.
                Fallo("sección " + nombre + ": " + e.Message);
            }
        }
    }
}
