/*
 * Turns the model's levels into building floors and then derives view data from them. Detectar
 * groups levels by elevation through Agrupar and sums each group's SenalesDeNivel counts. It then
 * classifies each group by content into habitable floors, foundation, roof and upper level,
 * discards the rest, numbers basements and floors, and links each floor to the base of the next
 * one. The resulting Piso list feeds PisoDeCota, PisoDebajoDe, NivelesDeLosa and TituloDeLosa, so
 * Detectar has to run first. RangoProfesional.Calcular takes a floor's base and the next floor's
 * base and returns the view-range offsets for a plan purpose as a RangoPlano.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.ViewTemplates
{
    /// <summary>
    /// Un nivel del proyecto, reducido a lo que las reglas necesitan.
    /// </summary>
    public sealed class NivelDato
    {
        /// <summary>
        /// A null name is stored as an empty string, so Nombre is never null.
        /// </summary>
        public NivelDato(long id, string nombre, double elevacion)
        {
            Id = id;
            Nombre = nombre ?? string.Empty;
            Elevacion = elevacion;
        }

        public long Id { get; }
        public string Nombre { get; }
        public double Elevacion { get; }

        public override string ToString() => Nombre;
    }

    /// <summary>
    /// Lo que hay en un nivel entendido como lo entiende el proyecto: Revit nombra los suyos
    /// como quiere la oficina y no siempre deja pistas, así que se miran los elementos, no
    /// el nombre.
    ///
    /// Es un recuento por categoría sobre el nivel, más dos dimensiones (arquitectura,
    /// estructura) para poder preguntar por las dos de una sola vez sin recontar.
    /// </summary>
    public sealed class SenalesDeNivel
    {
        private readonly Dictionary<SenalNivel, int> _conteo = new Dictionary<SenalNivel, int>();

        /// <summary>Cuántos elementos de esta categoría hay en el nivel.</summary>
        public int this[SenalNivel senal]
        {
            // A category that was never counted reads as 0. The setter stores any value, zero
            // included.
            get => _conteo.TryGetValue(senal, out int n) ? n : 0;
            set => _conteo[senal] = value;
        }

        public void Sumar(SenalNivel senal, int cantidad = 1)
        {
            // Reads through the indexer, so the first addition for a category starts from 0. A
            // negative cantidad subtracts.
            this[senal] = this[senal] + cantidad;
        }

        public void Sumar(SenalesDeNivel otras)
        {
            if (otras == null) return;
            // A null argument adds nothing. This lets Detectar pass whatever senalesDe returns
            // without checking it.
            foreach (var par in otras._conteo) Sumar(par.Key, par.Value);
        }

        /// <summary>Lo que hay dentro de una vivienda: habitaciones o puertas.</summary>
        public bool Habitable
        {
            // Rooms count toward Habitable but not toward Arquitectura. A level holding only rooms
            // is therefore habitable while its Arquitectura total is 0.
            get => this[SenalNivel.Habitaciones] > 0 || this[SenalNivel.Puertas] > 0;
        }

        public int Arquitectura
        {
            // Foundation and room counts stay outside both totals. Detectar uses Arquitectura plus
            // Estructura to decide whether an unclassified group holds anything.
            get => this[SenalNivel.MurosArquitectura] + this[SenalNivel.SuelosArquitectura] + this[SenalNivel.Puertas];
        }

        public int Estructura
        {
            // For example, 3 beams and 2 structural slabs give 5.
            get => this[SenalNivel.Vigas] + this[SenalNivel.LosasEstructurales];
        }
    }

    /// <summary>
    /// Una planta del edificio: uno o varios niveles superpuestos, clasificados a partir de lo
    /// que contienen.
    /// </summary>
    public sealed class Piso
    {
        /// <summary>Lo que hay en el nivel, para explicar la clasificación sin ser caja negra.</summary>
        public SenalesDeNivel Senales { get; }

        /// <summary>
        /// The backing field is hidden from the debugger view, so NivelEstructura is the one place
        /// its value shows up while debugging.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private NivelDato _nivelEstructura;

        /// <summary>
        /// El nivel de arquitectura elegido para el piso.
        /// </summary>
        public NivelDato NivelArquitectura { get; internal set; } = null;

        /// <summary>
        /// Construction is internal. Detectar builds each Piso from one non-empty group out of
        /// Agrupar and the signals summed over that group.
        /// </summary>
        internal Piso(IReadOnlyList<NivelDato> niveles, SenalesDeNivel senales)
        {
            Niveles = niveles;
            Senales = senales;
        }

        public TipoPiso Tipo { get; internal set; }

        /// <summary>Posición que ocupa entre los pisos habitados, contada desde el de abajo.</summary>
        public int Orden { get; internal set; }

        /// <summary>Si es un sótano.</summary>
        public bool BajoTierra { get; internal set; }

        /// <summary>Los niveles que han resultado ser la misma planta.</summary>
        public IReadOnlyList<NivelDato> Niveles { get; }

        /// <summary>El nivel de estructura del piso. Null si ninguno tiene estructura.</summary>
        public NivelDato NivelEstructura
        {
            get => _nivelEstructura;
            internal set => _nivelEstructura = value;
        }

        /// <summary>Elevación del piso de encima. Si el corte de un plano es más alto, mira hacia arriba.</summary>
        public double? BaseSiguiente { get; internal set; }

        public bool EsElMasBajo { get; internal set; }

        /// <summary>Lo más bajo del piso.</summary>
        public double Base => Niveles.Min(n => n.Elevacion);

        /// <summary>Lo más alto del piso.</summary>
        public double Tope => Niveles.Max(n => n.Elevacion);

        /// <summary>
        /// Matches by level Id only, ignoring name and elevation.
        /// </summary>
        public bool Contiene(long nivelId) => Niveles.Any(n => n.Id == nivelId);

        /// <summary>«PRIMER PISO», «CIMENTACIÓN», «AZOTEA»…</summary>
        public string Titulo
        {
            // The default branch covers ordinary floors. Above ground, Orden 2 gives SEGUNDO PISO,
            // and a basement with Orden 1 gives SÓTANO 1.
            get
            {
                switch (Tipo)
                {
                    case TipoPiso.Cimentacion:
                        return "CIMENTACIÓN";
                    case TipoPiso.Azotea:
                        return "AZOTEA";
                    case TipoPiso.Superior:
                        return "NIVEL SUPERIOR";
                    default:
                        return BajoTierra
                            ? "SÓTANO " + Orden
                            : PisosDelEdificio.Ordinal(Orden) + " PISO";
                }
            }
        }

        /// <summary>
        /// A missing architecture level leaves empty parentheses, because concatenating a null
        /// string adds nothing.
        /// </summary>
        public override string ToString() => Titulo + " (" + NivelArquitectura?.Nombre + ")";
    }

    /// <summary>
    /// Agrupación y clasificación de los pisos a partir de los niveles arrojados por el modelo.
    ///
    /// Los niveles que están a la misma altura son el mismo suelo pisado desde varios puntos:
    /// se reúnen, se suman lo que hay en ellos y se clasifican por lo que contiene.
    /// </summary>
    public static class PisosDelEdificio
    {
        /// <summary>Dos niveles a menos de esto son el mismo piso.</summary>
        public const double ToleranciaAgrupacion = 0.30;

        /// <summary>
        /// Altura máxima entre los niveles de un mismo piso. Por encima de este tope los niveles
        /// se encadenarían sin medida.
        /// </summary>
        public const double AlturaMaximaDeGrupo = 0.60;

        /// <summary>Altura por defecto cuando no hay hueco entre pisos (sótano, cimentación).</summary>
        public const double AlturaPorDefecto = 3.0;

        /// <summary>
        /// Position 0 holds the word for floor 1, which is why Ordinal subtracts one.
        /// </summary>
        private static readonly string[] Ordinales =
        {
            "PRIMER", "SEGUNDO", "TERCER", "CUARTO", "QUINTO",
            "SEXTO", "SÉPTIMO", "OCTAVO", "NOVENO", "DÉCIMO"
        };

        public static string Ordinal(int orden)
        {
            // Orders 1 to 10 get a word. Any other value, such as 0 or 11, becomes the number
            // followed by a degree sign, for example 11°.
            return orden >= 1 && orden <= Ordinales.Length ? Ordinales[orden - 1] : orden + "°";
        }

        /// <summary>
        /// Reúne en un mismo grupo los niveles que están a la misma altura.
        /// Se camina de abajo arriba: un nivel se une al grupo anterior si su elevación está
        /// dentro de la tolerancia, y si no, abre un piso nuevo.
        /// </summary>
        public static List<List<NivelDato>> Agrupar(IEnumerable<NivelDato> niveles, double tolerancia = ToleranciaAgrupacion)
        {
            var grupos = new List<List<NivelDato>>();

            // A null input yields no groups. Sorting first is what lets each level be compared
            // only against the last group opened.
            foreach (NivelDato nivel in (niveles ?? Enumerable.Empty<NivelDato>()).OrderBy(n => n.Elevacion))
            {
                // Two limits apply: the step from the group's highest level must stay within
                // tolerancia, and the span from its first level within AlturaMaximaDeGrupo. The
                // 1e-6 lets a gap of exactly 0.30 or 0.60 still count despite rounding. For levels
                // at 0.00, 0.25, 0.50 and 0.70, the first three join one group. Then 0.70 opens a
                // new one, because its 0.70 span exceeds 0.60 even though its step is only 0.20.
                List<NivelDato> grupo = grupos.LastOrDefault();
                // A más de la altura máxima de la base ya es otro piso aunque se siga subiendo.
                if (grupo != null
                    && nivel.Elevacion - grupo[grupo.Count - 1].Elevacion <= tolerancia + 1e-6
                    && nivel.Elevacion - grupo[0].Elevacion <= AlturaMaximaDeGrupo + 1e-6)
                {
                    grupo.Add(nivel);
                }
                else
                {
                    grupos.Add(new List<NivelDato> { nivel });
                }
            }

            return grupos;
        }

        /// <summary>
        /// Construye los pisos del edificio clasificándolos a partir de lo que contienen.
        /// No se cuentan niveles por arriba y por abajo: se exige estructura propia para ser
        /// cimentación y elementos habitables para ser piso, y de ahí sale solo la azotea y
        /// el nivel superior.
        /// </summary>
        /// <param name="niveles">Todos los niveles del modelo, en el orden y altura que vienen.</param>
        /// <param name="senalesDe">Lo que hay en cada nivel, contado sobre el modelo.</param>
        public static List<Piso> Detectar(
            IReadOnlyList<NivelDato> niveles,
            Func<long, SenalesDeNivel> senalesDe)
        {
            var pisos = new List<Piso>();

            // With no levels there is nothing to group, and an empty list is returned.
            if (niveles == null || niveles.Count == 0)
            {
                return pisos;
            }

            foreach (List<NivelDato> grupo in Agrupar(niveles))
            {
                var senales = new SenalesDeNivel();
                foreach (NivelDato nivel in grupo)
                {
                    // If senalesDe is null, or returns null for a level, that level adds nothing
                    // to the group's counts.
                    senales.Sumar(senalesDe?.Invoke(nivel.Id));
                }
                pisos.Add(new Piso(grupo, senales));
            }

            //Son pisos los grupos con habitaciones o puertas.
            List<Piso> habitados = pisos.Where(p => p.Senales.Habitable).ToList();

            //Si ninguno es habitable, valen los que tienen al menos cuatro muros.
            if (habitados.Count == 0)
            {
                // The four-wall fallback is tested on the group's summed counts and can still
                // leave the list empty.
                habitados = pisos.Where(p => p.Senales[SenalNivel.MurosArquitectura] >= 4).ToList();
            }

            foreach (Piso p in habitados)
            {
                p.Tipo = TipoPiso.Piso;
            }

            //Base del piso habitado más alto y del más bajo.
            double baseHabitado = habitados.Count > 0 ? habitados.Max(piso => piso.Base) : double.MinValue;
            // With no habitable floor, the sentinels make every group with foundation content a
            // foundation, and let any group with architecture or structure content become roof or
            // upper level.
            double baseABajo = habitados.Count > 0 ? habitados.Min(piso => piso.Base) : double.MaxValue;

            var restos = new List<Piso>();
            bool azoteaYaCogido = false;

            // El resto se clasifica de abajo arriba: el primero por encima de lo habitado es la azotea.
            foreach (Piso piso in pisos.OrderBy(p => p.Base))
            {
                // Habitable floors are already typed and only the remaining groups are classified
                // here. Because the order is ascending, the first group that reaches the roof
                // branch gets Azotea.
                if (habitados.Contains(piso)) continue;

                //Con cimentación y no por encima del primer piso: es la cimentación
                if (piso.Senales[SenalNivel.Cimentacion] > 0 && piso.Base <= baseABajo)
                {
                    // A foundation group can sit below or level with the lowest habitable floor,
                    // but not above it. A group with only foundation elements above that floor
                    // lands in restos, because foundation is outside both totals.
                    piso.Tipo = TipoPiso.Cimentacion;
                }
                //Sin nada que lo clasifique o por debajo del último piso: es un nivel de trabajo.
                else if (piso.Senales.Arquitectura + piso.Senales.Estructura <= 0
                    || piso.Base < baseHabitado)
                {
                    // Example with habitable floors at 0, 3 and 6: a group at 4.5 holding beams is
                    // dropped, because it is below 6. A group at 9 with slabs becomes Azotea, and
                    // one at 12 becomes Superior.
                    restos.Add(piso);
                }
                else
                {
                    piso.Tipo = azoteaYaCogido ? TipoPiso.Superior : TipoPiso.Azotea;
                    azoteaYaCogido = true;
                }
            }

            //Lo que no se clasificó no forma parte del edificio y se queda fuera.
            pisos.RemoveAll(restos.Contains);

            //Ordenados de abajo arriba: cada piso sabe dónde empieza el de encima,
            //que es el dato que el plano necesita para medirse.
            List<Piso> todos = pisos.OrderBy(p => p.Base).ToList();
            // The foundation is left out of the stack, so it never sets a floor's BaseSiguiente or
            // takes the EsElMasBajo flag.
            List<Piso> apilados = todos.Where(p => p.Tipo != TipoPiso.Cimentacion).ToList();

            // Los pisos por debajo de -1,5 m son sótanos, numerados de arriba abajo.
            List<Piso> subterraneos = apilados
                .Where(p => p.Tipo == TipoPiso.Piso && p.Base < -1.5)
                .ToList();
            // The basements arrive in ascending order while the counter counts down, so the
            // deepest one gets the highest number. With basements at -6 and -3, the one at -6 is
            // SÓTANO 2 and the one at -3 is SÓTANO 1.
            int ordenSotano = subterraneos.Count;
            foreach (Piso p in subterraneos)
            {
                p.BajoTierra = true;
                p.Orden = ordenSotano--;
            }

            // Only non-basement habitable floors are numbered from 1. A floor with its base
            // between -1.5 and 0 counts as an above-ground floor, and Azotea and Superior keep
            // Orden 0.
            int ordenPiso = 1;
            foreach (Piso p in apilados.Where(p => p.Tipo == TipoPiso.Piso && !p.BajoTierra))
                p.Orden = ordenPiso++;

            for (int i = 0; i < apilados.Count; i++)
            {
                Piso p = apilados[i];
                // The last stacked floor gets null, which Calcular replaces with the default
                // storey height. The lowest stacked floor may be a basement.
                p.BaseSiguiente = i + 1 < apilados.Count ? apilados[i + 1].Base : (double?)null;
                p.EsElMasBajo = i == 0;
            }

            // La cimentación tiene encima al primer piso apilado.
            Piso primerPiso = apilados.FirstOrDefault();
            foreach (Piso cimiento in pisos.Where(p => p.Tipo == TipoPiso.Cimentacion))
            {
                // If there is no stacked floor, the foundation gets null here as well.
                cimiento.BaseSiguiente = primerPiso?.Base;
            }

            // Se elige al final, una vez clasificados todos los pisos.
            foreach (Piso p in todos)
            {
                // Choosing levels waits until every Tipo is final, because both choices depend on
                // it. Each Piso holds at least one level, so the architecture level is never null.
                p.NivelArquitectura = ElegirNivelArquitectura(p, senalesDe);
                p.NivelEstructura = ElegirNivelEstructura(p, senalesDe);
            }

            return todos;
        }

        /// <summary>
        /// ¿A qué altura se toman los cortes de este piso?
        /// De arquitectura manda lo habitado; de estructura, lo que sostiene. 
        /// </summary>
        private static NivelDato ElegirNivelArquitectura(Piso p, Func<long, SenalesDeNivel> senalesDe)
        {
            if (p.Tipo == TipoPiso.Piso)
            {
                // Most rooms wins, then most doors, then the highest level. senalesDe may be
                // called several times per level while sorting.
                return p.Niveles
                    .OrderByDescending(n => senalesDe?.Invoke(n.Id)?[SenalNivel.Habitaciones] ?? 0)
                    .ThenByDescending(n => senalesDe?.Invoke(n.Id)?[SenalNivel.Puertas] ?? 0)
                    .ThenByDescending(n => n.Elevacion)
                    .First();
            }

            if (p.Tipo == TipoPiso.Cimentacion)
            {
                return p.Niveles
                    .OrderByDescending(n => senalesDe?.Invoke(n.Id)?[SenalNivel.Cimentacion] ?? 0)
                    .ThenByDescending(n => n.Elevacion)
                    .First();
            }

            // Roof and upper level simply take their highest level.
            return p.Niveles.OrderByDescending(n => n.Elevacion).First();
        }

        private static NivelDato ElegirNivelEstructura(Piso p, Func<long, SenalesDeNivel> senalesDe)
        {
            // Nivel de estructura: el que contiene vigas (+2) o losas estructurales (+1);
            // en la cimentación, el que más cimentación (+10) y vigas (+1) tiene.
            // El desempate usa la elevación más baja.
            Func<NivelDato, int> puntaje = n =>
            {
                var s = senalesDe?.Invoke(n.Id);
                if (s == null) return 0;
                // Foundation scoring weights foundation elements by ten. Elsewhere, a level with 2
                // beams and 1 slab scores 5, which beats one with 4 slabs and no beams.
                return p.Tipo == TipoPiso.Cimentacion
                    ? s[SenalNivel.Cimentacion] * 10 + s[SenalNivel.Vigas]
                    : s[SenalNivel.Vigas] * 2 + s[SenalNivel.LosasEstructurales];
            };

            NivelDato mejor = p.Niveles
                .OrderByDescending(puntaje)
                .ThenBy(n => n.Elevacion)
                .First();

            // Ties go to the lowest level. A best score of 0 means no level carries structure, and
            // then null is returned.
            return puntaje(mejor) > 0 ? mejor : null;
        }

        /// <summary>El piso al que pertenece un nivel o una cota del modelo.</summary>
        public static Piso PisoDeCota(IReadOnlyList<Piso> pisos, double cota)
        {
            // The foundation is excluded, so a cota below every floor still maps to the lowest
            // stacked floor and not to the foundation. Null or empty input returns null.
            List<Piso> habitados = (pisos ?? new List<Piso>()).Where(p => p.Tipo != TipoPiso.Cimentacion).OrderBy(p => p.Base).ToList();
            if (habitados.Count == 0) return null;

            Piso mejor = habitados[0];
            // Takes the highest floor whose base is no more than 0.05 above the cota. With floors
            // at 0, 3 and 6, a cota of 2.97 maps to the floor at 3.
            foreach (Piso p in habitados) if (p.Base <= cota + 0.05) mejor = p;
            return mejor;
        }

        /// <summary>
        /// El piso de debajo del nivel citado: la losa que se va a ver.
        /// </summary>
        public static Piso PisoDebajoDe(IReadOnlyList<Piso> pisos, double elevacion)
        {
            // The base must lie more than ToleranciaAgrupacion below the elevation, so a floor
            // that starts at the same height is skipped. For an elevation of 3.0, only bases under
            // 2.7 qualify. Azotea and Superior can be returned.
            return (pisos ?? new List<Piso>())
                .Where(p => p.Tipo != TipoPiso.Cimentacion && p.Base < elevacion - ToleranciaAgrupacion)
                .OrderByDescending(p => p.Base)
                .FirstOrDefault();
        }

        /// <summary>
        /// Los niveles que son losa: de cada grupo de niveles a la misma altura, el que más
        /// vigas y losas estructurales tiene. Los niveles de la cimentación no cuentan.
        /// </summary>
        public static List<NivelDato> NivelesDeLosa(
            IReadOnlyList<NivelDato> niveles,
            Func<long, SenalesDeNivel> senalesDe,
            IReadOnlyList<Piso> pisos)
        {
            // Null or empty levels give an empty result.
            var resultado = new List<NivelDato>();
            if (niveles == null || niveles.Count == 0)
            {
                return resultado;
            }

            //Los niveles de la cimentación no son losa. Se reconocen por el piso al que pertenecen.
            var deCimentacion = new HashSet<long>(
                (pisos ?? new List<Piso>())
                .Where(p => p.Tipo == TipoPiso.Cimentacion)
                .SelectMany(p => p.Niveles)
                .Select(n => n.Id));

            Func<NivelDato, int> puntaje = n =>
            {
                SenalesDeNivel s = senalesDe?.Invoke(n.Id);
                return s == null ? 0 : s[SenalNivel.Vigas] * 2 + s[SenalNivel.LosasEstructurales];
            };

            // Regrouping with the same Agrupar and default tolerance gives the same groups
            // Detectar built from these levels. A group that contains any foundation level is
            // skipped as a whole.
            foreach (List<NivelDato> grupo in Agrupar(niveles))
            {
                if (grupo.Any(n => deCimentacion.Contains(n.Id)))
                {
                    continue;
                }

                // Entre varios a la misma altura se queda el que más vigas tiene.
                NivelDato elegido = grupo
                    .OrderByDescending(puntaje)
                    .ThenBy(n => n.Elevacion)
                    .First();

                // The winner is the highest score, with ties going to the lowest level, and it is
                // kept only if it scores above zero. A group with no beams or structural slabs
                // yields no slab.
                if (puntaje(elegido) > 0)
                {
                    resultado.Add(elegido);
                }
            }

            return resultado;
        }

        /// <summary>
        /// El título de la losa de ese nivel, según el piso que hay debajo.
        /// </summary>
        public static string TituloDeLosa(IReadOnlyList<Piso> pisos, NivelDato nivel)
        {
            // nivel must not be null, because its elevation is read directly. For a slab at 3.0
            // above the first floor at 0, the title is TECHO DEL PRIMER PISO. A slab above
            // Superior becomes TECHO DEL NIVEL SUPERIOR.
            Piso debajo = PisoDebajoDe(pisos, nivel.Elevacion);
            if (debajo == null)
            {
                // With no floor below, the level's own name is used.
                return "LOSA " + nivel.Nombre;
            }

            return debajo.Tipo == TipoPiso.Azotea
                ? "TECHO DE LA AZOTEA"
                : "TECHO DEL " + debajo.Titulo;
        }
    }

    /// <summary>
    /// Dónde están las tres alturas a las que se mira un plano y cuánto hondo mira.
    ///
    /// Revit ordena los rangos de arriba abajo y espera Arriba ≥ Corte ≥ Abajo ≥ Profundidad;
    /// si no, el cambio se hace por pasos y cada uno puede invalidarse por el anterior.
    /// </summary>
    public readonly struct RangoPlano
    {
        public RangoPlano(double arriba, double corte, double abajo, double profundidad, bool miraArriba = false)
        {
            Arriba = arriba;
            Corte = corte;
            Abajo = abajo;
            Profundidad = profundidad;
            MiraArriba = miraArriba;
        }

        /// <summary>El corte mira hacia arriba.</summary>
        public bool MiraArriba { get; }
        public double Arriba { get; }
        public double Corte { get; }
        public double Abajo { get; }
        public double Profundidad { get; }

        /// <summary>Si Revit acepta el orden sin corregirlo por su cuenta.</summary>
        public bool EsCoherente
        {
            // A looking-down range must run from top to bottom and span at least 0.3 from top to
            // depth. A looking-up range needs the top at least 0.05 above the cut, a depth no
            // lower than the cut, and a bottom no higher than the cut.
            get => MiraArriba
                ? Arriba >= Corte + 0.05 && Profundidad >= Corte && Abajo <= Corte
                : Arriba >= Corte && Corte >= Abajo && Abajo >= Profundidad && Arriba - Profundidad >= 0.3;
        }

        /// <summary>
        /// The invariant culture and explicit signs keep the output the same on every locale, for
        /// example +2.30 or -0.80.
        /// </summary>
        public override string ToString() =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "arriba {0:+0.00;-0.00} · corte {1:+0.00;-0.00} · abajo {2:+0.00;-0.00} · profundidad {3:+0.00;-0.00}",
                Arriba, Corte, Abajo, Profundidad);
    }

    /// <summary>
    /// El rango de vista de cada plano según su propósito, medido desde la altura real del piso.
    /// </summary>
    public static class RangoProfesional
    {
        /// <summary>Deja medidas, no cotas: cada uno remata en el sitio que le corresponde.</summary>
        /// <param name="elevacionVista">A qué cota se enfoca el plano. Sirve de referencia.</param>
        /// <param name="basePiso">Dónde coge el piso: su nivel más bajo.</param>
        /// <param name="baseSiguiente">Dónde empieza el de encima. Null en el último.</param>
        public static RangoPlano Calcular(
            PropositoPlano proposito,
            double elevacionVista,
            double basePiso,
            double? baseSiguiente,
            bool esPisoMasBajo = false,
            double? fondoCimentacion = null,
            double? peralteMaximo = null)
        {
            const double habitual = 3.0;    //Lo que mide una planta cuando no hay paso
            const double espesor = 0.3;     //Grosor de la losa
            const double holgura = 0.6;     //Margen por encima y por debajo de la losa
            const double techo = 2.3;       //Altura máxima del corte

            // A next floor more than 0.5 above the view sets the storey height. Otherwise the
            // default 3.0 is used. A view at 0 with the next floor at 3.2 gives 3.2, while a next
            // floor at 0.4, or none at all, gives 3.0.
            double altoPiso = baseSiguiente.HasValue && baseSiguiente.Value - elevacionVista > 0.5
                ? baseSiguiente.Value - elevacionVista
                : habitual;

            //Lo que queda por debajo de la vista hasta la base del piso.
            double abajo = Math.Min(0, basePiso - elevacionVista);

            switch (proposito)
            {
                case PropositoPlano.Cimentacion:
                    //El corte se pone a la altura de la losa del piso de encima.
                    {
                        // Puts the cut 0.1 above the next floor's base, clamped to 0.30–1.50. With
                        // no next floor the cut is 0.7. A view at -1.0 with the next floor at 0.0
                        // cuts at 1.1, with the top at 1.4.
                        double losa = Acotar((baseSiguiente ?? (elevacionVista + holgura)) - elevacionVista + 0.1, 0.30, 1.50);
                        //Abajo coge todo el hormigón de las zapatas.
                        double fondo = fondoCimentacion.HasValue
                            ? Math.Min(-0.30, fondoCimentacion.Value - elevacionVista - 0.1)
                            : -1.5;
                        return new RangoPlano(losa + espesor, losa, fondo, fondo);
                    }

                case PropositoPlano.Losa:
                    //Se mira hasta por debajo del peralte de las vigas.
                    {
                        // The depth is at least 0.6 below. With the default beam depth of 0.7 it
                        // is -0.8, and a 0.4 beam depth gives -0.6.
                        double prof = -Math.Max(holgura, (peralteMaximo ?? 0.7) + 0.1);
                        return new RangoPlano(holgura, espesor, prof, prof);
                    }

                case PropositoPlano.Azotea:
                    {
                        // With a storey height of 3.0 the cut is 1.2 and the top is 2.3. With 0.6,
                        // the clamp leaves a cut of 0.5 and a top of 0.6.
                        double corte = Acotar(habitual * 0.4, 0.5, altoPiso - 0.2);
                        double arriba = Math.Max(corte + 0.1, Math.Min(altoPiso, techo));
                        return new RangoPlano(arriba, corte, abajo, abajo);
                    }

                case PropositoPlano.CieloRaso:
                    //Se mira hacia arriba. La profundidad coincide
                    //con Arriba porque no hay nada por debajo del corte que interese.
                    {
                        // With a storey height of 3.0 the cut and bottom sit at 2.3 and the top
                        // and depth at 3.0. This passes the looking-up test in EsCoherente.
                        double plano = Acotar(Math.Min(techo, altoPiso - 0.3), 1.0, altoPiso - 0.05);
                        return new RangoPlano(altoPiso, plano, plano, altoPiso, miraArriba: true);
                    }

                case PropositoPlano.Sanitarias:
                    //Se mira más hondo para ver las tuberías bajo el suelo
                    {
                        double plano = Acotar(Math.Min(techo, altoPiso - 0.4), 1.0, altoPiso);
                        // The lowest floor looks 1.2 below its base and the others 0.6 below. At a
                        // storey height of 3.0 the top is 2.3 and the cut 2.0.
                        double sotano = abajo - (esPisoMasBajo ? 1.2 : 0.6);
                        return new RangoPlano(plano, plano - 0.3, sotano, sotano);
                    }

                case PropositoPlano.Electricas:
                case PropositoPlano.Mecanicas:
                    //Arriba llega hasta el piso de encima para ver lo que cuelga del techo
                    {
                        // At a storey height of 3.0 the cut is 1.2. A low storey raises the cut to
                        // the 0.5 minimum.
                        double plano = Acotar(1.2, 0.5, altoPiso - 0.3);
                        return new RangoPlano(altoPiso, plano, abajo, abajo);
                    }

                default:
                    {
                        double plano = Acotar(1.2, 0.5, altoPiso - 0.3);
                        // Only the lowest floor looks 0.5 lower, so its bottom reaches under its
                        // own slab.
                        double sotano = abajo - (esPisoMasBajo ? 0.5 : 0);
                        return new RangoPlano(altoPiso, plano, sotano, sotano);
                    }
            }
        }

        private static double Acotar(double valor, double minimo, double maximo)
        {
            // When the range is inverted the maximum is raised to the minimum, and the result is
            // then the minimum. Acotar(1.2, 0.5, 0.3) gives 0.5.
            if (maximo < minimo) maximo = minimo;
            return Math.Max(minimo, Math.Min(maximo, valor));
        }
    }
}
