/*
 * Builds a fixed list of ViewTemplate objects once, on first request, and offers lookup and
 * labelling helpers around it. Category lists are static arrays of StringTable entries, and Lista
 * merges them into a set for each template. The architecture and structure templates are written
 * out in full. The MEP plans go through the four-argument Construir, which adds the MEP context in
 * half tone, and the pipe templates then get seven system filters from AplicarRedDeTuberias.
 * ClassifyPipeSystem, RemoveDiacritics and ContainsAnyRoot sort a pipe system into a PipeSystem
 * value by its group and name, and the label methods turn FilterKind and PipeSystem values
 * back into display text.
 */
using System.Globalization;
using System.Text;
using App.Resources;
using MelmeBex.Models.ViewTemplates;

namespace ContractDocuments
{
    /// <summary>
    /// Static initialisers fill every array and colour before any member of the class can be
    /// reached, so the lazily run Construir always finds them populated.
    /// </summary>
    public static class ViewTemplateCatalog
    {
        public const string PrefijoFiltro = "CJ - ";
        public const string PrefijoAcabados = "AM_";

        public static readonly string[] SiempreVisibles = new[]
        {
            StringTable.GetCachedString4263(), StringTable.GetCachedString4264(), StringTable.GetCachedString4265(), StringTable.GetCachedString4266(),
            StringTable.GetCachedString3920(), StringTable.GetCachedString3918(), StringTable.GetCachedString3919(), StringTable.GetCachedString3917(), StringTable.GetCachedString3921(), StringTable.GetCachedString4267(), StringTable.GetCachedString3922(),
            StringTable.GetCachedString3923(),
        };

        /// <summary>
        /// Recinto, Interior and Entorno are joined for the architectural plan, section, elevation
        /// and 3D templates. Entries shared between arrays, such as the 3908 and 3886 entries that
        /// also sit in Estructura and ContextoMep, collapse to one when Lista builds the set.
        /// </summary>
        private static readonly string[] Recinto = new[]
        {
            StringTable.GetCachedString3908(), StringTable.GetCachedString3915(), StringTable.GetCachedString3916(), StringTable.GetCachedString3924(), StringTable.GetCachedString3931(),
            StringTable.GetCachedString3932(), StringTable.GetCachedString4268(), StringTable.GetCachedString4269(), StringTable.GetCachedString4270(), StringTable.GetCachedString4271(), StringTable.GetCachedString3933(),
            StringTable.GetCachedString3909(), StringTable.GetCachedString3886(), StringTable.GetCachedString3910(), StringTable.GetCachedString3911(),
        };

        /// <summary>
        /// Holds the 3935, 3936 and 3988 entries that the section, elevation and 3D templates later
        /// take out of their own copied sets.
        /// </summary>
        private static readonly string[] Interior = new[]
        {
            StringTable.GetCachedString3926(), StringTable.GetCachedString3925(), StringTable.GetCachedString3944(), StringTable.GetCachedString3988(),
            StringTable.GetCachedString3935(), StringTable.GetCachedString3936(), StringTable.GetCachedString3937(), StringTable.GetCachedString3945(),
            StringTable.GetCachedString3938(), StringTable.GetCachedString3941(), StringTable.GetCachedString3942(), StringTable.GetCachedString3943(), StringTable.GetCachedString3934(),
        };

        /// <summary>
        /// Its last two entries, 3940 and 3939, are the ones that the architectural plan and the
        /// elevation put in half tone.
        /// </summary>
        private static readonly string[] Entorno = new[]
        {
            StringTable.GetCachedString3994(), StringTable.GetCachedString3992(), StringTable.GetCachedString3993(), StringTable.GetCachedString1120(), StringTable.GetCachedString1119(), StringTable.GetCachedString3995(),
            StringTable.GetCachedString3940(), StringTable.GetCachedString3939(),
        };

        /// <summary>
        /// Only the structural section and the structural 3D template build from this array.
        /// </summary>
        private static readonly string[] Estructura = new[]
        {
            StringTable.GetCachedString3888(), StringTable.GetCachedString3887(), StringTable.GetCachedString3886(), StringTable.GetCachedString3908(), StringTable.GetCachedString3924(),
        };

        /// <summary>
        /// Alumbrado, Tomacorrientes and Comunicaciones end with the same six entries (3965, 3987,
        /// 3972, 3973, 3969, 3970) and differ only in their leading entries.
        /// </summary>
        private static readonly string[] Alumbrado = new[]
        {
            StringTable.GetCachedString3967(), StringTable.GetCachedString3968(), StringTable.GetCachedString3965(),
            StringTable.GetCachedString3987(), StringTable.GetCachedString3972(), StringTable.GetCachedString3973(), StringTable.GetCachedString3969(), StringTable.GetCachedString3970(),
        };

        private static readonly string[] Tomacorrientes = new[]
        {
            StringTable.GetCachedString3966(), StringTable.GetCachedString3965(), StringTable.GetCachedString3987(), StringTable.GetCachedString3972(), StringTable.GetCachedString3973(), StringTable.GetCachedString3969(), StringTable.GetCachedString3970(),
        };

        private static readonly string[] Comunicaciones = new[]
        {
            StringTable.GetCachedString3975(), StringTable.GetCachedString3976(), StringTable.GetCachedString3980(), StringTable.GetCachedString3979(), StringTable.GetCachedString3977(), StringTable.GetCachedString3978(), StringTable.GetCachedString3981(),
            StringTable.GetCachedString3965(), StringTable.GetCachedString3987(), StringTable.GetCachedString3972(), StringTable.GetCachedString3973(), StringTable.GetCachedString3969(), StringTable.GetCachedString3970(),
        };

        /// <summary>
        /// Serves as the visible list for both sanitary plans and the isometric view; its first
        /// five entries are repeated as CategoriasDeTuberia.
        /// </summary>
        private static readonly string[] RedDeTuberias = new[]
        {
            StringTable.GetCachedString3947(), StringTable.GetCachedString3948(), StringTable.GetCachedString3949(), StringTable.GetCachedString3950(), StringTable.GetCachedString3951(), StringTable.GetCachedString3945(), StringTable.GetCachedString3946(), StringTable.GetCachedString3955(),
        };

        /// <summary>
        /// Shares the 3955 entry with RedDeTuberias.
        /// </summary>
        private static readonly string[] RedDeConductos = new[]
        {
            StringTable.GetCachedString3957(), StringTable.GetCachedString3958(), StringTable.GetCachedString3959(), StringTable.GetCachedString3960(), StringTable.GetCachedString3961(), StringTable.GetCachedString3962(), StringTable.GetCachedString3963(), StringTable.GetCachedString3955(),
            StringTable.GetCachedString3956(), StringTable.GetCachedString3964(),
        };

        /// <summary>
        /// Equals Recinto without the 4270, 4271 and 3933 entries. Through the four-argument
        /// Construir these entries are visible in every MEP plan, but drawn in half tone unless the
        /// discipline list also contains them.
        /// </summary>
        private static readonly string[] ContextoMep = new[]
        {
            StringTable.GetCachedString3908(), StringTable.GetCachedString3915(), StringTable.GetCachedString3916(), StringTable.GetCachedString3924(), StringTable.GetCachedString3931(), StringTable.GetCachedString3932(),
            StringTable.GetCachedString4268(), StringTable.GetCachedString4269(), StringTable.GetCachedString3909(), StringTable.GetCachedString3886(), StringTable.GetCachedString3910(), StringTable.GetCachedString3911(),
        };

        /// <summary>
        /// Public copy of the first five RedDeTuberias entries, leaving out the 3945, 3946 and 3955
        /// entries.
        /// </summary>
        public static readonly string[] CategoriasDeTuberia = new[]
        {
            StringTable.GetCachedString3947(), StringTable.GetCachedString3948(), StringTable.GetCachedString3949(), StringTable.GetCachedString3950(), StringTable.GetCachedString3951(),
        };

        /// <summary>
        /// Appends one Sistema filter rule. Every call adds a new rule, so applying it twice to a
        /// template leaves two rules for the same system.
        /// </summary>
        private static void Filtro(ViewTemplate plantilla, PipeSystem sistema, bool visible, ColorRGB colorLinea, int peso, bool discontinua = false) => plantilla.Filtros.Add(new LayerItem(FilterKind.Sistema, sistema) { Visible = visible, ColorLinea = colorLinea, Peso = peso, Discontinua = discontinua });

        /// <summary>
        /// Adds the same seven system filters in a fixed order, and the two flags switch visibility
        /// per group. Cold water, hot water and fire follow conAgua, matching IsWaterOrFireLine;
        /// drainage, vent and storm follow conDesague, matching IsDrainageOrVentLine; gas is always
        /// added hidden. For sanitariaAgua (true, false), the three water rules are visible and the
        /// three drainage rules are hidden.
        /// </summary>
        private static void AplicarRedDeTuberias(ViewTemplate plantilla, bool conAgua, bool conDesague)
        {
            Filtro(plantilla, PipeSystem.AguaFria, conAgua, new ColorRGB(0, 112, 192), 3);
            Filtro(plantilla, PipeSystem.AguaCaliente, conAgua, new ColorRGB(200, 0, 0), 3, discontinua: true);
            Filtro(plantilla, PipeSystem.ContraIncendios, conAgua, new ColorRGB(220, 0, 120), 3);
            // Drainage gets line weight 4, one heavier than every other system, while hot water
            // and vent are the only dashed lines.
            Filtro(plantilla, PipeSystem.Desague, conDesague, new ColorRGB(110, 60, 20), 4);
            Filtro(plantilla, PipeSystem.Ventilacion, conDesague, new ColorRGB(0, 130, 60), 3, discontinua: true);
            Filtro(plantilla, PipeSystem.Pluvial, conDesague, new ColorRGB(0, 150, 160), 3);
            Filtro(plantilla, PipeSystem.Gas, false, new ColorRGB(230, 140, 0), 3);
        }

        /// <summary>
        /// Builds a medium-detail 1:50 plan for an MEP discipline. This overload is chosen by its
        /// four arguments; the parameterless one builds the whole catalogue.
        /// </summary>
        private static ViewTemplate Construir(PlanPurpose clave, string nombre, Discipline2 especialidad, string[] visibles)
        {
            // Visibles is ContextoMep plus the 3988 entry plus the discipline list. MedioTono is
            // ContextoMep minus that list, so a context entry that the discipline also lists stays
            // in full tone. None of the lists passed in below overlap ContextoMep, so all twelve
            // context entries end up half-toned.
            ViewTemplate plantilla = new ViewTemplate
            {
                Clave = clave,
                Nombre = nombre,
                Familia = FamilyKind.Planta,
                Especialidad = especialidad,
                Escala = 50,
                Detalle = DetailLevelKind.Medio,
                Subdisciplina = StringTable.GetCachedString4244(),
                Visibles = Lista(ContextoMep, new[] { StringTable.GetCachedString3988() }, visibles),
                MedioTono = Lista(System.Linq.Enumerable.Except(ContextoMep, visibles)),
            };
            // Every MEP plan from this builder also half-tones the AcabadosEvvilin filter;
            // sanitariaIso is built directly and does not get it.
            plantilla.Filtros.Add(new LayerItem(FilterKind.AcabadosEvvilin, null) { MedioTono = true });
            return plantilla;
        }

        /// <summary>
        /// Grey ramp used for fills and projection colours: lower values are darker, from GrisClaro
        /// at 232 down to GrisOscuro at 64, with Negro used for section cuts.
        /// </summary>
        private static readonly ColorRGB GrisMuro = new ColorRGB(215, 215, 215);
        private static readonly ColorRGB GrisConcreto = new ColorRGB(140, 140, 140);
        private static readonly ColorRGB GrisMobiliario = new ColorRGB(128, 128, 128);
        private static readonly ColorRGB GrisAparatos = new ColorRGB(110, 110, 110);
        private static readonly ColorRGB GrisClaro = new ColorRGB(232, 232, 232);
        private static readonly ColorRGB GrisViga = new ColorRGB(205, 205, 205);
        private static readonly ColorRGB GrisOscuro = new ColorRGB(64, 64, 64);
        private static readonly ColorRGB Negro = new ColorRGB(0, 0, 0);

        /// <summary>
        /// The method group binds to the parameterless Construir. Lazy's default thread-safe mode
        /// runs it once, on the first read of Todas, and every caller then gets the same list.
        /// </summary>
        private static readonly System.Lazy<System.Collections.Generic.IReadOnlyList<ViewTemplate>> _todas = new System.Lazy<System.Collections.Generic.IReadOnlyList<ViewTemplate>>(Construir);

        public static System.Collections.Generic.IReadOnlyList<ViewTemplate> Todas => _todas.Value;

        /// <summary>
        /// Searches in build order. Enumerable.First throws InvalidOperationException when no
        /// template has the key, and returns the earliest when several do.
        /// </summary>
        public static ViewTemplate FindTemplate(PlanPurpose clave) => System.Linq.Enumerable.First(Todas, p => p.Clave == clave);

        /// <summary>
        /// The four categories with fixed rules return their own label. Any other category, in
        /// practice Sistema, becomes the 4203 prefix followed by the system label, and a null
        /// sistema is treated as Otro, so it gets the default label.
        /// </summary>
        public static string GetFilterLabel(FilterKind categoria, System.Nullable<PipeSystem> sistema)
        {
            switch (categoria)
            {
                case FilterKind.MurosEstructurales:
                    return StringTable.GetCachedString4199();
                case FilterKind.MurosNoEstructurales:
                    return StringTable.GetCachedString4200();
                case FilterKind.SuelosNoEstructurales:
                    return StringTable.GetCachedString4201();
                case FilterKind.AcabadosEvvilin:
                    return StringTable.GetCachedString4202();
                default:
                    return StringTable.GetCachedString4203() + GetPipeSystemLabel(sistema.GetValueOrDefault(PipeSystem.Otro));
            }
        }

        /// <summary>
        /// Otro and any value not listed here fall through to the default label.
        /// </summary>
        public static string GetPipeSystemLabel(PipeSystem sistema)
        {
            switch (sistema)
            {
                case PipeSystem.AguaFria:
                    return StringTable.GetCachedString4204();
                case PipeSystem.AguaCaliente:
                    return StringTable.GetCachedString4205();
                case PipeSystem.Desague:
                    return StringTable.GetCachedString4206();
                case PipeSystem.Ventilacion:
                    return StringTable.GetCachedString4207();
                case PipeSystem.Pluvial:
                    return StringTable.GetCachedString4208();
                case PipeSystem.ContraIncendios:
                    return StringTable.GetCachedString4209();
                case PipeSystem.Gas:
                    return StringTable.GetCachedString4210();
                default:
                    return StringTable.GetCachedString4211();
            }
        }

        /// <summary>
        /// Decides first by the group text and then by the start of the system name, returning on
        /// the first hit.
        /// </summary>
        public static PipeSystem ClassifyPipeSystem(string grupo, string nombreSistema)
        {
            // A null name becomes empty, so the IndexOf and StartsWith calls below never throw.
            string nombre = nombreSistema ?? string.Empty;
            // A name containing this entry returns Otro at once, before the group is looked at.
            if (nombre.IndexOf(StringTable.GetCachedString4212(), System.StringComparison.OrdinalIgnoreCase) >= 0) return PipeSystem.Otro;
            // The group is stripped of accents and upper-cased, while ContainsAnyRoot compares
            // ordinally, so a root entry below matches only if it is itself upper-case and without
            // accents.
            string raiz = RemoveDiacritics(grupo);
            // Order sets priority: a group holding roots of two systems takes the earlier check,
            // so storm beats vent, vent beats gas, and so on down to cold water.
            if (ContainsAnyRoot(raiz, StringTable.GetCachedString4213(), StringTable.GetCachedString4214(), StringTable.GetCachedString4215())) return PipeSystem.Pluvial;
            if (ContainsAnyRoot(raiz, StringTable.GetCachedString4216())) return PipeSystem.Ventilacion;
            if (ContainsAnyRoot(raiz, StringTable.GetCachedString4210(), StringTable.GetCachedString4217())) return PipeSystem.Gas;
            if (ContainsAnyRoot(raiz, StringTable.GetCachedString4218(), StringTable.GetCachedString4219(), StringTable.GetCachedString4220(), StringTable.GetCachedString4221(), StringTable.GetCachedString4222())) return PipeSystem.ContraIncendios;
            if (ContainsAnyRoot(raiz, StringTable.GetCachedString4223(), StringTable.GetCachedString4224(), StringTable.GetCachedString4225(), StringTable.GetCachedString4226(), StringTable.GetCachedString4227(), StringTable.GetCachedString4228(), StringTable.GetCachedString4229())) return PipeSystem.Desague;
            if (ContainsAnyRoot(raiz, StringTable.GetCachedString4230(), StringTable.GetCachedString4231(), StringTable.GetCachedString4232())) return PipeSystem.AguaCaliente;
            if (ContainsAnyRoot(raiz, StringTable.GetCachedString4233(), StringTable.GetCachedString4234(), StringTable.CachedText3226(), StringTable.GetCachedString4235(), StringTable.GetCachedString4236(), StringTable.GetCachedString4237())) return PipeSystem.AguaFria;
            // Name prefixes are a fallback, reached only when no group root matched. They are
            // compared ignoring case, hot water is tested before cold, and there is no storm or
            // gas prefix.
            if (nombre.StartsWith(StringTable.GetCachedString4238(), System.StringComparison.OrdinalIgnoreCase)) return PipeSystem.AguaCaliente;
            if (nombre.StartsWith(StringTable.GetCachedString4239(), System.StringComparison.OrdinalIgnoreCase)) return PipeSystem.AguaFria;
            if (nombre.StartsWith(StringTable.GetCachedString4240(), System.StringComparison.OrdinalIgnoreCase)) return PipeSystem.Desague;
            if (nombre.StartsWith(StringTable.GetCachedString4241(), System.StringComparison.OrdinalIgnoreCase)) return PipeSystem.Ventilacion;
            if (nombre.StartsWith(StringTable.GetCachedString4242(), System.StringComparison.OrdinalIgnoreCase)) return PipeSystem.ContraIncendios;
            return PipeSystem.Otro;
        }

        /// <summary>
        /// With IsDrainageOrVentLine, splits the six named systems into the same two groups that
        /// conAgua and conDesague switch in AplicarRedDeTuberias; Gas and Otro belong to neither.
        /// </summary>
        public static bool IsWaterOrFireLine(PipeSystem sistema)
        {
            return sistema == PipeSystem.AguaFria || sistema == PipeSystem.AguaCaliente || sistema == PipeSystem.ContraIncendios;
        }

        public static bool IsDrainageOrVentLine(PipeSystem sistema)
        {
            return sistema == PipeSystem.Desague || sistema == PipeSystem.Ventilacion || sistema == PipeSystem.Pluvial;
        }

        /// <summary>
        /// Decomposes to FormD so that accents become separate non-spacing marks, drops those
        /// marks, then recomposes and upper-cases with the invariant culture; for example "Agua
        /// Fría" becomes "AGUA FRIA". Null or empty input returns empty, so ContainsAnyRoot never
        /// receives null from here.
        /// </summary>
        public static string RemoveDiacritics(string texto)
        {
            if (string.IsNullOrEmpty(texto)) return string.Empty;
            string despj = texto.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(despj.Length);
            foreach (char c in despj)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant();
        }

        /// <summary>
        /// True when any root occurs in the text as an exact, case-sensitive substring, and false
        /// when no roots are given. A null text would throw, which is why callers pass
        /// RemoveDiacritics output.
        /// </summary>
        public static bool ContainsAnyRoot(string normalizado, params string[] raices) => System.Linq.Enumerable.Any(raices, r => normalizado.IndexOf(r, System.StringComparison.Ordinal) >= 0);

        /// <summary>
        /// Copies every given sequence into a new ordinal, case-sensitive set, so repeated entries
        /// collapse. Later Remove calls on a template's set never touch the shared static arrays.
        /// Called with no arguments, it returns an empty set.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> Lista(params System.Collections.Generic.IEnumerable<string>[] listas)
        {
            var resultado = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (System.Collections.Generic.IEnumerable<string> lista in listas)
            {
                foreach (string categoria in lista) resultado.Add(categoria);
            }
            return resultado;
        }

        /// <summary>
        /// Builds an override that sets only the cut fill colour for one category entry.
        /// </summary>
        private static SectionStyle Material(string normalizado, ColorRGB relleno) => new SectionStyle(normalizado) { RellenoCorte = relleno };

        /// <summary>
        /// Builds the templates in a fixed order, which is also the order of Todas and of
        /// FindTemplate's search: five architectural, four structural, three electrical, three
        /// sanitary and one mechanical.
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<ViewTemplate> Construir()
        {
            var plantillas = new System.Collections.Generic.List<ViewTemplate>();

            // High-detail 1:50 plan that shows Recinto, Interior and Entorno, with only the 3940
            // and 3939 entries in half tone.
            var arqPlanta = new ViewTemplate
            {
                Clave = PlanPurpose.ArqPlanta,
                Nombre = StringTable.GetCachedString4243(),
                Familia = FamilyKind.Planta,
                Especialidad = Discipline2.Arquitectura,
                Escala = 50,
                Detalle = DetailLevelKind.Alto,
                Subdisciplina = StringTable.GetCachedString4244(),
                Visibles = Lista(Recinto, Interior, Entorno),
                MedioTono = Lista(new[] { StringTable.GetCachedString3940(), StringTable.GetCachedString3939() }),
            };
            // Cut fills: wall grey for 3908 and 3909, and the darker concrete grey for 3886.
            arqPlanta.Graficos.Add(Material(StringTable.GetCachedString3908(), GrisMuro));
            arqPlanta.Graficos.Add(Material(StringTable.GetCachedString3909(), GrisMuro));
            arqPlanta.Graficos.Add(Material(StringTable.GetCachedString3886(), GrisConcreto));
            arqPlanta.Graficos.Add(new SectionStyle(StringTable.GetCachedString3924()) { PesoProyeccion = 1 });
            arqPlanta.Graficos.Add(new SectionStyle(StringTable.GetCachedString3945()) { ColorProyeccion = GrisAparatos });
            // The 3935, 3936 and 3937 entries share one grey and a thin projection line.
            foreach (string categoria in new[] { StringTable.GetCachedString3935(), StringTable.GetCachedString3936(), StringTable.GetCachedString3937() })
                arqPlanta.Graficos.Add(new SectionStyle(categoria) { ColorProyeccion = GrisMobiliario, PesoProyeccion = 1 });
            // Structural walls also take the concrete-grey cut fill through a filter, separate
            // from the per-category overrides above.
            arqPlanta.Filtros.Add(new LayerItem(FilterKind.MurosEstructurales, null) { RellenoCorte = GrisConcreto });
            plantillas.Add(arqPlanta);

            // Ceiling plan with its own short visible list; it sets no half-tone list and adds no
            // filters.
            var arqCieloRaso = new ViewTemplate
            {
                Clave = PlanPurpose.ArqCieloRaso,
                Nombre = StringTable.GetCachedString4245(),
                Familia = FamilyKind.CieloRaso,
                Especialidad = Discipline2.Arquitectura,
                Escala = 50,
                Detalle = DetailLevelKind.Medio,
                Subdisciplina = StringTable.GetCachedString4244(),
                Visibles = Lista(new[] { StringTable.GetCachedString3908(), StringTable.GetCachedString3916(), StringTable.GetCachedString3909(), StringTable.GetCachedString3886(), StringTable.GetCachedString3925(), StringTable.GetCachedString3910(), StringTable.GetCachedString3911(), StringTable.GetCachedString3967(), StringTable.GetCachedString3960(), StringTable.GetCachedString3953(), StringTable.GetCachedString3944(), StringTable.GetCachedString3988() }),
            };
            arqCieloRaso.Graficos.Add(Material(StringTable.GetCachedString3908(), GrisMuro));
            arqCieloRaso.Graficos.Add(Material(StringTable.GetCachedString3886(), GrisConcreto));
            arqCieloRaso.Graficos.Add(new SectionStyle(StringTable.GetCachedString3925()) { PesoProyeccion = 1 });
            plantillas.Add(arqCieloRaso);

            // Section that shows the three architectural arrays plus the 3887 and 3888 entries,
            // then drops 3935 and 3936.
            var arqCorte = new ViewTemplate
            {
                Clave = PlanPurpose.ArqCorte,
                Nombre = StringTable.GetCachedString4246(),
                Familia = FamilyKind.Corte,
                Especialidad = Discipline2.Arquitectura,
                Escala = 50,
                Detalle = DetailLevelKind.Alto,
                Subdisciplina = StringTable.GetCachedString4247(),
                Visibles = Lista(Recinto, Interior, Entorno, new[] { StringTable.GetCachedString3887(), StringTable.GetCachedString3888() }),
            };
            // Removal works on this template's own copy from Lista, so Interior and the other
            // templates keep these entries.
            arqCorte.Visibles.Remove(StringTable.GetCachedString3935());
            arqCorte.Visibles.Remove(StringTable.GetCachedString3936());
            // These eight entries get a black cut fill.
            foreach (string categoria in new[] { StringTable.GetCachedString3908(), StringTable.GetCachedString3924(), StringTable.GetCachedString3926(), StringTable.GetCachedString3887(), StringTable.GetCachedString3886(), StringTable.GetCachedString3909(), StringTable.GetCachedString3888(), StringTable.GetCachedString3931() })
                arqCorte.Graficos.Add(Material(categoria, Negro));
            plantillas.Add(arqCorte);

            // Same visible base as the section, but with only 3887 added, and half tone on 3940
            // and 3939 as in the plan.
            var arqElevacion = new ViewTemplate
            {
                Clave = PlanPurpose.ArqElevacion,
                Nombre = StringTable.GetCachedString4248(),
                Familia = FamilyKind.Elevacion,
                Especialidad = Discipline2.Arquitectura,
                Escala = 50,
                Detalle = DetailLevelKind.Medio,
                Subdisciplina = StringTable.GetCachedString4249(),
                Visibles = Lista(Recinto, Interior, Entorno, new[] { StringTable.GetCachedString3887() }),
                MedioTono = Lista(new[] { StringTable.GetCachedString3940(), StringTable.GetCachedString3939() }),
            };
            // 3988 has to be removed after the union because it arrives through Interior.
            arqElevacion.Visibles.Remove(StringTable.GetCachedString3988());
            plantillas.Add(arqElevacion);

            // The only architectural template at 1:100 and the only one with a display style,
            // shaded with edges.
            var arq3D = new ViewTemplate
            {
                Clave = PlanPurpose.Arq3D,
                Nombre = StringTable.GetCachedString4250(),
                Familia = FamilyKind.Vista3D,
                Especialidad = Discipline2.Arquitectura,
                Escala = 100,
                Detalle = DetailLevelKind.Medio,
                Estilo = DisplayStyleKind.SombreadoConBordes,
                Subdisciplina = StringTable.GetCachedString4251(),
                Visibles = Lista(Recinto, Interior, Entorno, new[] { StringTable.GetCachedString3887(), StringTable.GetCachedString3888() }),
            };
            arq3D.Visibles.Remove(StringTable.GetCachedString3988());
            plantillas.Add(arq3D);

            // Foundation plan: 3888 and 3887 are filled light grey in both surface and cut, 3886
            // is dark in cut and concrete grey on the surface, and 3908 takes a concrete cut fill.
            var estCimentacion = new ViewTemplate
            {
                Clave = PlanPurpose.EstCimentacion,
                Nombre = StringTable.GetCachedString4252(),
                Familia = FamilyKind.PlantaEstructural,
                Especialidad = Discipline2.Estructuras,
                Escala = 50,
                Detalle = DetailLevelKind.Alto,
                Subdisciplina = StringTable.GetCachedString4244(),
                Visibles = Lista(new[] { StringTable.GetCachedString3888(), StringTable.GetCachedString3887(), StringTable.GetCachedString3886(), StringTable.GetCachedString3908(), StringTable.GetCachedString3892() }),
            };
            estCimentacion.Graficos.Add(new SectionStyle(StringTable.GetCachedString3888()) { RellenoSuperficie = GrisClaro, RellenoCorte = GrisClaro });
            estCimentacion.Graficos.Add(new SectionStyle(StringTable.GetCachedString3887()) { RellenoSuperficie = GrisClaro, RellenoCorte = GrisClaro });
            estCimentacion.Graficos.Add(new SectionStyle(StringTable.GetCachedString3886()) { RellenoCorte = GrisOscuro, RellenoSuperficie = GrisConcreto });
            estCimentacion.Graficos.Add(Material(StringTable.GetCachedString3908(), GrisConcreto));
            // Non-structural walls and the AcabadosEvvilin filter are hidden rather than
            // half-toned.
            estCimentacion.Filtros.Add(new LayerItem(FilterKind.MurosNoEstructurales, null) { Visible = false });
            estCimentacion.Filtros.Add(new LayerItem(FilterKind.AcabadosEvvilin, null) { Visible = false });
            plantillas.Add(estCimentacion);

            // Slab plan; unlike the foundation plan it adds 3924 and 3926 and leaves out 3888.
            var estLosas = new ViewTemplate
            {
                Clave = PlanPurpose.EstLosas,
                Nombre = StringTable.GetCachedString4253(),
                Familia = FamilyKind.PlantaEstructural,
                Especialidad = Discipline2.Estructuras,
                Escala = 50,
                Detalle = DetailLevelKind.Alto,
                Subdisciplina = StringTable.GetCachedString4244(),
                Visibles = Lista(new[] { StringTable.GetCachedString3887(), StringTable.GetCachedString3886(), StringTable.GetCachedString3924(), StringTable.GetCachedString3908(), StringTable.GetCachedString3926(), StringTable.GetCachedString3892() }),
            };
            // 3886 gets dark grey on both fills, so it reads darker than 3887.
            estLosas.Graficos.Add(new SectionStyle(StringTable.GetCachedString3887()) { RellenoSuperficie = GrisViga, RellenoCorte = GrisViga });
            estLosas.Graficos.Add(new SectionStyle(StringTable.GetCachedString3886()) { RellenoCorte = GrisOscuro, RellenoSuperficie = GrisOscuro });
            estLosas.Graficos.Add(Material(StringTable.GetCachedString3908(), GrisMuro));
            estLosas.Graficos.Add(new SectionStyle(StringTable.GetCachedString3924()) { PesoProyeccion = 1 });
            // Hides non-structural floors instead of non-structural walls, the reverse of
            // estCimentacion.
            estLosas.Filtros.Add(new LayerItem(FilterKind.SuelosNoEstructurales, null) { Visible = false });
            estLosas.Filtros.Add(new LayerItem(FilterKind.AcabadosEvvilin, null) { Visible = false });
            plantillas.Add(estLosas);

            // 1:25 section, the finest scale in the catalogue.
            var estCorte = new ViewTemplate
            {
                Clave = PlanPurpose.EstCorte,
                Nombre = StringTable.GetCachedString4254(),
                Familia = FamilyKind.Corte,
                Especialidad = Discipline2.Estructuras,
                Escala = 25,
                Detalle = DetailLevelKind.Alto,
                Subdisciplina = StringTable.GetCachedString4247(),
                Visibles = Lista(Estructura, new[] { StringTable.GetCachedString3892(), StringTable.GetCachedString3992(), StringTable.GetCachedString3993() }),
            };
            // These five entries keep black cut lines but no cut fill.
            foreach (string categoria in new[] { StringTable.GetCachedString3887(), StringTable.GetCachedString3886(), StringTable.GetCachedString3888(), StringTable.GetCachedString3924(), StringTable.GetCachedString3908() })
                estCorte.Graficos.Add(new SectionStyle(categoria) { SinRellenoCorte = true, ColorCorte = Negro });
            estCorte.Graficos.Add(new SectionStyle(StringTable.GetCachedString3892()) { ColorCorte = Negro, ColorProyeccion = Negro });
            estCorte.Filtros.Add(new LayerItem(FilterKind.SuelosNoEstructurales, null) { Visible = false });
            estCorte.Filtros.Add(new LayerItem(FilterKind.AcabadosEvvilin, null) { Visible = false });
            // Non-structural walls stay visible but in half tone, while non-structural floors and
            // AcabadosEvvilin are hidden.
            estCorte.Filtros.Add(new LayerItem(FilterKind.MurosNoEstructurales, null) { MedioTono = true });
            plantillas.Add(estCorte);

            // Structural 3D view that hides all three non-structural filter categories.
            var est3D = new ViewTemplate
            {
                Clave = PlanPurpose.Est3D,
                Nombre = StringTable.GetCachedString4255(),
                Familia = FamilyKind.Vista3D,
                Especialidad = Discipline2.Estructuras,
                Escala = 100,
                Detalle = DetailLevelKind.Medio,
                Estilo = DisplayStyleKind.SombreadoConBordes,
                Subdisciplina = StringTable.GetCachedString4251(),
                Visibles = Lista(Estructura, new[] { StringTable.GetCachedString3892() }),
            };
            est3D.Filtros.Add(new LayerItem(FilterKind.MurosNoEstructurales, null) { Visible = false });
            est3D.Filtros.Add(new LayerItem(FilterKind.SuelosNoEstructurales, null) { Visible = false });
            est3D.Filtros.Add(new LayerItem(FilterKind.AcabadosEvvilin, null) { Visible = false });
            plantillas.Add(est3D);

            // The three electrical plans differ only in key, name and discipline list.
            plantillas.Add(Construir(PlanPurpose.IeAlumbrado, StringTable.GetCachedString4256(), Discipline2.Electricas, Alumbrado));
            plantillas.Add(Construir(PlanPurpose.IeTomacorrientes, StringTable.GetCachedString4257(), Discipline2.Electricas, Tomacorrientes));
            plantillas.Add(Construir(PlanPurpose.IeComunicaciones, StringTable.GetCachedString4258(), Discipline2.Electricas, Comunicaciones));

            // Water plan: the water and fire rules are visible, while the drainage and gas rules
            // are hidden.
            ViewTemplate sanitariaAgua = Construir(PlanPurpose.IsAgua, StringTable.GetCachedString4259(), Discipline2.Sanitarias, RedDeTuberias);
            AplicarRedDeTuberias(sanitariaAgua, conAgua: true, conDesague: false);
            plantillas.Add(sanitariaAgua);

            // Same visible list as the water plan; only the filter flags are swapped.
            ViewTemplate sanitariaDesague = Construir(PlanPurpose.IsDesague, StringTable.GetCachedString4260(), Discipline2.Sanitarias, RedDeTuberias);
            AplicarRedDeTuberias(sanitariaDesague, conAgua: false, conDesague: true);
            plantillas.Add(sanitariaDesague);

            // Low-detail 3D view that shows only RedDeTuberias, without the MEP context, and turns
            // on both the water and drainage filters; gas stays hidden.
            var sanitariaIso = new ViewTemplate
            {
                Clave = PlanPurpose.IsIsometrico,
                Nombre = StringTable.GetCachedString4261(),
                Familia = FamilyKind.Vista3D,
                Especialidad = Discipline2.Sanitarias,
                Escala = 50,
                Detalle = DetailLevelKind.Gruesa,
                Subdisciplina = StringTable.GetCachedString4251(),
                Visibles = Lista(RedDeTuberias),
            };
            AplicarRedDeTuberias(sanitariaIso, conAgua: true, conDesague: true);
            plantillas.Add(sanitariaIso);

            // Duct plan, to which no pipe-system filters are added.
            plantillas.Add(Construir(PlanPurpose.MecClimatizacion, StringTable.GetCachedString4262(), Discipline2.Mecanicas, RedDeConductos));

            return plantillas;
        }
    }
}
