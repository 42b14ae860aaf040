/*
 * Estimates the labour, equipment and materials for each construction activity from the summed
 * quantity of its linked elements and a work phase read from the activity name. It then prices
 * every line through a supply price lookup and rebuilds the project's worker, equipment and
 * material lists from the totals. Three static phase tables give the base crew, the material use
 * per unit and the equipment list; an unknown phase falls back to a minimal crew with no materials
 * or equipment. ApplyEstimates fills the Workers list that CountDurationChanges reads back as
 * availability, so it has to run first. CountDurationChanges then sets each activity's duration
 * and crew ratio from the workers on hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using MelmeBex.Models.Planning4D;

namespace Excavation
{
    /// <summary>Análisis de recursos (mano de obra, equipos, materiales) de cada actividad 4D desde su volumen y su fase constructiva.</summary>
    public static class CrewEstimator
    {
        #region Tablas base

        /// <summary>
        /// Base crew per phase, keyed case-insensitively by the text FaseDeActivity4D returns.
        /// Capataz is a fraction of a foreman, such as 0.1, and BuildPhaseEstimate later rounds it
        /// up with the other roles.
        /// </summary>
        private static readonly Dictionary<string, CrewComposition> CuadrillaPorFase = new Dictionary<string, CrewComposition>(StringComparer.OrdinalIgnoreCase)
        {
            ["Definición geométrica"] = new CrewComposition { Peones = 4, Capataz = 0.1 },
            ["Implantación aeroterrestre y preparación"] = new CrewComposition { Operarios = 1, Peones = 2, Capataz = 0.1 },
            ["Sondeos y prospecciones"] = new CrewComposition { Operarios = 1, Peones = 1, Capataz = 0.1 },
            ["Montaje y desmontaje de andamios"] = new CrewComposition { Operarios = 1, Oficiales = 1, Peones = 4, Capataz = 0.1 },
            ["Frente de obra · fases 2 y 3"] = new CrewComposition { Operarios = 2, Oficiales = 2, Peones = 6, Capataz = 0.2 },
            ["Frente de obra · fases 4 y 5"] = new CrewComposition { Operarios = 2, Oficiales = 2, Peones = 6, Capataz = 0.2 },
            ["Trasdós FL espuma + GV"] = new CrewComposition { Operarios = 2, Oficiales = 2, Peones = 4, Capataz = 0.2 },
            ["FL + LT + aislamiento"] = new CrewComposition { Operarios = 2, Oficiales = 1, Peones = 4, Capataz = 0.2 },
            ["Frente de obra · fase 1"] = new CrewComposition { Operarios = 1, Oficiales = 1, Peones = 5, Capataz = 0.1 },
            ["Carpintería"] = new CrewComposition { Operarios = 1, Peones = 1, Capataz = 0.1 },
            ["Piezas especiales"] = new CrewComposition { Operarios = 2, Oficiales = 2, Peones = 4, Capataz = 0.2 },
            ["Limpieza y finalización"] = new CrewComposition { Operarios = 3, Oficiales = 3, Peones = 8, Capataz = 0.3 },
            ["Anclajes y tornillería"] = new CrewComposition { Operarios = 2, Oficiales = 1, Peones = 3, Capataz = 0.1 },
            ["Estructura de aluminio"] = new CrewComposition { Operarios = 2, Oficiales = 2, Peones = 4, Capataz = 0.2 },
            ["Sujeción en HA/mampostería"] = new CrewComposition { Operarios = 2, Oficiales = 2, Capataz = 0.1 },
        };

        /// <summary>
        /// Material use per unit of linked quantity for each phase. A phase missing here, such as
        /// "Definición geométrica", gets no material lines.
        /// </summary>
        private static readonly Dictionary<string, UnitPriceItem[]> AportePorFase = new Dictionary<string, UnitPriceItem[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Montaje y desmontaje de andamios"] = AporteConEspesor(0.1, 0.77),
            ["Frente de obra · fases 2 y 3"] = Aporte(1.00),
            ["Frente de obra · fases 4 y 5"] = Aporte(1.00),
            ["Trasdós FL espuma + GV"] = Aporte(1.00),
            ["FL + LT + aislamiento"] = Aporte(1.00),
            ["Frente de obra · fase 1"] = AporteConEspesor(0.1, 0.87),
            ["Piezas especiales"] = Aporte(1.00),
            ["Limpieza y finalización"] = Aporte(1.00),
            ["Anclajes y tornillería"] = Aporte(1.00),
            ["Estructura de aluminio"] = Aporte(1.00),
            ["Carpintería"] = new[]
            {
                new UnitPriceItem { Nombre = "Estructura de carpintería", Unidad = "ml", PorUnidad = 39 },
                new UnitPriceItem { Nombre = "Pieza especial", Unidad = "ud", PorUnidad = 0.22 },
                new UnitPriceItem { Nombre = "Anclaje y tornillería", Unidad = "ud", PorUnidad = 0.03 },
            },
            ["Sujeción en HA/mampostería"] = new[]
            {
                new UnitPriceItem { Nombre = "Montante de aluminio", Unidad = StringTable.GetCachedString844(), PorUnidad = 1.05 },
                new UnitPriceItem { Nombre = StringTable.GetCachedString1086(), Unidad = StringTable.GetCachedString844(), PorUnidad = 0.06 },
            },
        };

        /// <summary>
        /// Equipment names per phase. BuildPhaseEstimate books each one for the activity's full
        /// planned days, and ApplyEstimates adds those days up across activities.
        /// </summary>
        private static readonly Dictionary<string, string[]> EquipoPorFase = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Definición geométrica"] = new[] { "Móvil de trabajo en altura" },
            ["Implantación aeroterrestre y preparación"] = new[] { "UAS de implantación aeroterrestre" },
            ["Montaje y desmontaje de andamios"] = new[] { "Andamiaje de fachada" },
            ["Frente de obra · fases 2 y 3"] = new[] { "Andamiaje de fachada", "Manipulador telescópico (4×4) para recepción de aislamiento y cargas sobre transportín" },
            ["Frente de obra · fases 4 y 5"] = new[] { "Andamiaje de fachada", "Manipulador telescópico (4×4) para recepción de aislamiento y cargas sobre transportín" },
            ["Trasdós FL espuma + GV"] = new[] { "Andamiaje de fachada", "Manipulador telescópico (4×4) para recepción de aislamiento y cargas sobre transportín" },
            ["FL + LT + aislamiento"] = new[] { "Andamiaje de fachada", "Manipulador telescópico (4×4) para recepción de aislamiento y cargas sobre transportín" },
            ["Frente de obra · fase 1"] = new[] { "Andamiaje de fachada", "Medios auxiliares de fachada tradicionales (guinche y torno garrucha)" },
            ["Piezas especiales"] = new[] { "Andamiaje de fachada", "Manipulador telescópico (4×4) para recepción de aislamiento y cargas sobre transportín", StringTable.GetCachedString1106() },
            ["Limpieza y finalización"] = new[] { "Andamiaje de fachada", "Manipulador telescópico (4×4) para recepción de aislamiento y cargas sobre transportín", StringTable.GetCachedString1106() },
            ["Anclajes y tornillería"] = new[] { "Andamiaje de fachada", "Manipulador telescópico (4×4) para recepción de aislamiento y cargas sobre transportín" },
            ["Estructura de aluminio"] = new[] { "Andamiaje de fachada", "Manipulador telescópico (4×4) para recepción de aislamiento y cargas sobre transportín" },
            ["Sujeción en HA/mampostería"] = new[] { StringTable.GetCachedString1093(), "Herramienta eléctrica percusiva NC/FR" },
        };

        /// <summary>
        /// Scales the standard set by factor and then by espesorM. For example,
        /// AporteConEspesor(0.1, 0.77) gives "Pieza especial" 9.1 × 0.77 × 0.1 = 0.7007 per unit.
        /// </summary>
        private static UnitPriceItem[] AporteConEspesor(double espesorM, double factor)
            => Aporte(factor)
                .Select(m => new UnitPriceItem { Nombre = m.Nombre, Unidad = m.Unidad, PorUnidad = m.PorUnidad * espesorM })
                .ToArray();

        /// <summary>
        /// Builds a fresh array of the four standard items on each call, so each table entry owns
        /// its own objects.
        /// </summary>
        private static UnitPriceItem[] Aporte(double factor) => new[]
        {
            new UnitPriceItem { Nombre = "Pieza especial", Unidad = "ud", PorUnidad = 9.1 * factor },
            new UnitPriceItem { Nombre = "Anclaje y tornillería", Unidad = "ud", PorUnidad = 0.52 * factor },
            new UnitPriceItem { Nombre = StringTable.GetCachedString1082(), Unidad = "ud", PorUnidad = 0.53 * factor },
            new UnitPriceItem { Nombre = StringTable.GetCachedString1097(), Unidad = "ud", PorUnidad = 0.19 * factor },
        };
        #endregion

        #region API
        /// <summary>
        /// Returns a new CrewComposition, so callers can change the result without touching the
        /// shared table.
        /// </summary>
        public static CrewComposition GetCrew(string fase)
        {
            // A null phase is swapped for a string before the lookup because
            // Dictionary.TryGetValue throws on a null key. Any phase not in the table gets one
            // operario, one peón and 0.1 capataz.
            if (!CuadrillaPorFase.TryGetValue(fase ?? StringTable.DecodedString195(), out var c))
                return new CrewComposition { Operarios = 1, Peones = 1, Capataz = 0.1 };

            return new CrewComposition
            {
                Operarios = c.Operarios,
                Oficiales = c.Oficiales,
                Peones = c.Peones,
                Capataz = c.Capataz
            };
        }

        /// <summary>
        /// Returns the scale applied to a phase's base crew: quantity divided by the product of the
        /// other two arguments, never below 1.
        /// </summary>
        public static double ComputeDurationFactor(double cantidad, double cuadrillaMedia, int horasPorDia)
        {
            // A zero or negative input would give a zero, negative or infinite scale, so these
            // cases fall back to the base crew with a factor of 1.
            if (cantidad <= 0 || cuadrillaMedia <= 0 || horasPorDia <= 0)
                return 1;

            // Example: a quantity of 120 with 5 and 4 gives 120 / 20 = 6, and 30 / (10 × 4) = 0.75
            // is raised to 1.
            return Math.Max(1, cantidad / (cuadrillaMedia * horasPorDia));
        }

         /// <summary>
         /// Returns whole days, at least one, to work the quantity at the given output scaled by
         /// the third argument.
         /// </summary>
         public static int ComputeDays(double cantidad, double rendimientoPorDia, double horasPorTrabajador)
         {
             if (cantidad <= 0 || rendimientoPorDia <= 0 || horasPorTrabajador <= 0)
                 return 1;

             // Example: a quantity of 100 at 10 per day with a factor of 0.5 takes 100 / 5 = 20
             // days, and 101 rounds up to 21.
             return Math.Max(1, (int)Math.Ceiling(cantidad / (rendimientoPorDia * horasPorTrabajador)));
         }
         #endregion

        #region Cálculo de líneas de recurso
        /// <summary>
        /// Produces one activity's crew, materials and equipment. Nothing is priced here;
        /// AsignarRecursos and ApplyEstimates do the pricing.
        /// </summary>
        public static WorkItem BuildPhaseEstimate(Activity4D actividad, double rendimiento)
        {
            var fase = FaseDeActivity4D(actividad);
            // An activity with no linked elements has a quantity of 0, so the scale stays at 1 and
            // every material line is 0.
            var cant = actividad.LinkedElements?.Sum(e => e.Quantity) ?? 0;
            // Treats a duration of zero or less as one day, which keeps the divisor in
            // ComputeDurationFactor positive.
            var dias = Math.Max(1, actividad.PlannedDurationDays);
            // The call passes the performance figure and the days as the second and third
            // arguments, so the scale is cant / (rendimiento × dias).
            var cuadrilla = ComputeDurationFactor(cant, rendimiento, dias);
         // Each role is scaled and rounded up separately. For example, the "Frente de obra · fase
         // 1" base crew with a scale of 6 gives 6 operarios, 6 oficiales, 30 peones and a capataz
         // of 0.6, which rounds up to 1.
         var cuad = GetCrew(fase);

            var r = new WorkItem
            {
                Fase = fase,
                Unidad = actividad.Unit ?? StringTable.DecodedString195(),
                Cantidad = Math.Round(cant, 2),
                Dias = dias,
                Cuadrilla = new CrewComposition
                {
                    Operarios = Math.Ceiling(cuad.Operarios * cuadrilla),
                    Oficiales = Math.Ceiling(cuad.Oficiales * cuadrilla),
                    Peones = Math.Ceiling(cuad.Peones * cuadrilla),
                    Capataz = Math.Ceiling(cuad.Capataz * cuadrilla),
                },
            };

            // Each material quantity is the linked quantity times the per-unit rate, rounded to
            // two decimals.
            if (AportePorFase.TryGetValue(fase, out var aportes))
                foreach (var m in aportes)
                    r.Materiales.Add((m.Nombre, m.Unidad, Math.Round(cant * m.PorUnidad, 2)));

            // Every piece of equipment takes the activity's full day count, whatever its rate.
            if (EquipoPorFase.TryGetValue(fase, out var equipos))
                foreach (var e in equipos)
                    r.Equipos.Add((e, dias));

            return r;
        }
        #endregion

        /// <summary>
        /// Rebuilds the project's Workers, Equipment and Materials lists from scratch and replaces
        /// every construction activity's resource assignments. A project or activity list that is
        /// null is left as it is.
        /// </summary>
        public static void ApplyEstimates(Project4D proyecto)
        {
            if (proyecto?.Activities == null) return;

            var precios = new CostCalculator.SupplyPriceLookup();
            // Uses 8 hours per day when the project has no calendar. These hours set every daily
            // rate and every labour and equipment cost.
            var horasDia = proyecto.Calendar?.HoursPerDay ?? 8;

            // Workers keep the peak count per role, because crews are reused from one activity to
            // the next. Equipment days and material quantities are added up instead, with
            // materials keyed by both name and unit.
            var operariosReq = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var equipoDias = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var materialCant = new Dictionary<(string recurso, string unidad), double>();

            foreach (var a in proyecto.Activities.Where(x => x.Type == ActivityType.Construction))
            {
                // The performance figure comes from the normalised phase, while the crew tables
                // here use the raw phase text.
                var rendimiento = QuantityTakeoff2.GetDefaultUnitCost(QuantityTakeoff2.NormalizePhase(FaseDeActivity4D(a)));
                var res = BuildPhaseEstimate(a, rendimiento);
                AcumularMax(operariosReq, StringTable.GetCachedString1068(), res.Cuadrilla.Capataz);
                AcumularMax(operariosReq, StringTable.GetCachedString1070(), res.Cuadrilla.Operarios);
                AcumularMax(operariosReq, StringTable.GetCachedString1072(), res.Cuadrilla.Oficiales);
                AcumularMax(operariosReq, StringTable.GetCachedString1074(), res.Cuadrilla.Peones);

                // Adds up days per equipment name across activities. Example: two activities of 5
                // and 3 days using the same scaffold give 8 days.
                foreach (var (equipo, diasEquipo) in res.Equipos)
                    equipoDias[equipo] = equipoDias.TryGetValue(equipo, out var d) ? d + diasEquipo : diasEquipo;
                // The same material name with two different units stays on two separate lines.
                foreach (var (recurso, unidad, cantidad) in res.Materiales)
                {
                    var key = (recurso, unidad);
                    materialCant[key] = materialCant.TryGetValue(key, out var c) ? c + cantidad : cantidad;
                }

                // Overwrites this activity's assignments with the estimate just built, priced with
                // the shared lookup.
                AsignarRecursos(a, res, precios, horasDia);
            }

            #region Sincronizar catálogos con lo consumido
            // Clearing first means earlier entries, including manual ones, are lost, and Ids
            // restart at 1 on every run.
            proyecto.Workers.Clear();
            var idT = 1;
            // Roles with a peak of zero are dropped. The rest are sorted into a fixed role order
            // by DrawProducto, and any other key goes last.
            foreach (var kv in operariosReq.Where(r => r.Value > 0).OrderBy(r => DrawProducto(r.Key)))
            {
                // Only the first item of the lookup result is used as the hourly rate. The daily
                // rate is that rate times the hours per day.
                var tarifa = precios.GetSupplyPrice(kv.Key).Item1;
                proyecto.Workers.Add(new WorkerResource
                {
                    Id = idT++,
                    Name = kv.Key,
                    Specialty = kv.Key,
                    Category = StringTable.GetCachedString1098(),
                    Quantity = Math.Ceiling(kv.Value),
                    HourlyRate = Math.Round(tarifa, 2),
                    DailyRate = Math.Round(tarifa * horasDia, 2),
                    MaxHoursPerDay = horasDia
                });
            }

            proyecto.Equipment.Clear();
            var idE = 1;
            // Equipment is sorted by total days, longest first. The quantity is always 1, and a
            // zero price turns the type into the generic "Auxiliar".
            foreach (var kv in equipoDias.OrderByDescending(r => r.Value))
            {
                var tarifa = precios.GetSupplyPrice(kv.Key).Item1;
                proyecto.Equipment.Add(new EquipmentResource
                {
                    Id = idE++,
                    Name = kv.Key,
                    Type = tarifa > 0 ? "Medio auxiliar de fachada" : "Auxiliar",
                    Quantity = 1,
                    Days = Math.Round(kv.Value, 1),
                    HourlyRate = Math.Round(tarifa, 2),
                    DailyRate = Math.Round(tarifa * horasDia, 2),
                    Unit = "día"
                });
            }

            proyecto.Materials.Clear();
            var idM = 1;
            // Materials are sorted by name. When the lookup returns no price, the supplier is a
            // fixed default name rather than precios.Procedencia.
            foreach (var kv in materialCant.OrderBy(r => r.Key.recurso))
            {
                var tarifa = precios.GetSupplyPrice(kv.Key.recurso).Item1;
                proyecto.Materials.Add(new MaterialResource
                {
                    Id = idM++,
                    Name = kv.Key.recurso,
                    Unit = kv.Key.unidad,
                    UnitPrice = Math.Round(tarifa, 2),
                    QuantityOnHand = Math.Round(kv.Value, 2),
                    Supplier = tarifa > 0 ? precios.Procedencia : "Evvilin"
                });
            }
            #endregion
        }

        /// <summary>
        /// Recomputes the planned days of construction activities from the available workers and
        /// returns how many durations changed.
        /// </summary>
        public static int CountDurationChanges(Project4D proyecto)
        {
            if (proyecto?.Activities == null)
                return 0;

            // Available headcount is added up per Specialty, or per Name when Specialty is blank.
            // ApplyEstimates sets Specialty to the role key, which is the key ComputeCrewRatio
            // looks up.
            var disponibles = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var w in proyecto.Workers.Where(x => x.IsAvailable))
            {
                var clave = string.IsNullOrWhiteSpace(w.Specialty) ? w.Name : w.Specialty;
                disponibles[clave] = disponibles.TryGetValue(clave, out var q) ? q + w.Quantity : w.Quantity;
            }

            // With no available workers, no activity is touched and the result is 0.
            if (disponibles.Count == 0)
                return 0;

            var cambios = 0;
            foreach (var a in proyecto.Activities.Where(x => x.Type == ActivityType.Construction))
            {
                var fase = FaseDeActivity4D(a);
                var rendimiento = QuantityTakeoff2.GetDefaultUnitCost(QuantityTakeoff2.NormalizePhase(fase));
                var cant = a.LinkedElements?.Sum(e => e.Quantity) ?? 0;
                // Activities with no positive linked quantity keep their duration and their Crews
                // value.
                if (cant <= 0)
                    continue;

                // The crew ratio becomes the third argument of ComputeDays, so a ratio of 0.5
                // doubles the days and a ratio of 2 halves them.
                var ratio = ComputeCrewRatio(fase, disponibles);
                var dias = ComputeDays(cant, rendimiento, ratio);
                // Crews is written even when the day count stays the same, so only duration
                // changes are counted.
                a.Crews = Math.Round(ratio, 2);
                if (a.PlannedDurationDays != dias)
                {
                    a.PlannedDurationDays = dias;
                    cambios++;
                }
            }

            return cambios;
        }

        /// <summary>
        /// Returns how many full base crews of the phase the available workers can staff, limited
        /// by the scarcest role. Capataz is left out.
        /// </summary>
        public static double ComputeCrewRatio(string fase, Dictionary<string, double> disponibles)
        {
            var cuad = GetCrew(fase);
            var requeridos = new[]
            {
                (StringTable.GetCachedString1070(), cuad.Operarios),
                (StringTable.GetCachedString1072(), cuad.Oficiales),
                (StringTable.GetCachedString1074(), cuad.Peones)
            };

            // This value stays at MaxValue only when none of the three roles is needed, and then
            // the ratio is 1.
            var minimo = double.MaxValue;
            foreach (var (rol, necesarios) in requeridos)
            {
                // A role the crew does not use cannot limit it. For example, "Sujeción en
                // HA/mampostería" needs no peones.
                if (necesarios <= 0)
                    continue;

                var hay = disponibles.TryGetValue(rol, out var d) ? d : 0;
                minimo = Math.Min(minimo, hay / necesarios);
            }

            // Example: 3 operarios and 5 oficiales against a base of 2 and 2 give min(1.5, 2.5) =
            // 1.5. With no workers at all the ratio is held at 0.25, which keeps ComputeDays from
            // returning its 1-day fallback for a ratio of 0.
            return minimo == double.MaxValue ? 1 : Math.Max(0.25, minimo);
        }

        #region Internos
        /// <summary>
        /// Writes one assignment for each nonzero crew role, each piece of equipment and each
        /// material line. Workers and equipment are costed by the hour, and materials by quantity.
        /// </summary>
        private static void AsignarRecursos(Activity4D a, WorkItem res, CostCalculator.SupplyPriceLookup precios, int horasDia)
        {
            // Clearing first keeps repeated runs from adding duplicate assignments.
            a.ResourceAssignments.Clear();

            foreach (var (rol, cantidad) in new[]
            {
                (StringTable.GetCachedString1068(), res.Cuadrilla.Capataz),
                (StringTable.GetCachedString1070(), res.Cuadrilla.Operarios),
                (StringTable.GetCachedString1072(), res.Cuadrilla.Oficiales),
                (StringTable.GetCachedString1074(), res.Cuadrilla.Peones)
            })
            {
                // Roles with no workers get no assignment. Since the crew was rounded up, this
                // only happens for roles absent from the base crew.
                if (cantidad <= 0)
                    continue;

                var tarifa = precios.GetSupplyPrice(rol).Item1;
                // Labour cost is headcount × hourly rate × hours per day × days. Example: 2 at 15
                // per hour, 8 hours, 5 days = 1200.
                a.ResourceAssignments.Add(new ResourceAssignment
                {
                    ResourceType = ResourceType.Worker,
                    ResourceName = rol,
                    Quantity = Math.Round(cantidad, 2),
                    CostPerUnit = Math.Round(tarifa, 2),
                    TotalCost = Math.Round(cantidad * tarifa * horasDia * res.Dias, 2)
                });
            }

            // Equipment always counts as one unit, costed at its hourly rate for every hour of
            // every booked day.
            foreach (var (equipo, dias) in res.Equipos)
            {
                var tarifa = precios.GetSupplyPrice(equipo).Item1;
                a.ResourceAssignments.Add(new ResourceAssignment
                {
                    ResourceType = ResourceType.Equipment,
                    ResourceName = equipo,
                    Quantity = 1,
                    CostPerUnit = Math.Round(tarifa, 2),
                    TotalCost = Math.Round(tarifa * horasDia * dias, 2)
                });
            }

            // The unit is not stored on the assignment, and the cost is the quantity times the
            // catalogue price.
            foreach (var (recurso, _, cantidad) in res.Materiales)
            {
                var catTarifa = precios.GetSupplyPrice(recurso).Item1;
                a.ResourceAssignments.Add(new ResourceAssignment
                {
                    ResourceType = ResourceType.Material,
                    ResourceName = recurso,
                    Quantity = Math.Round(cantidad, 2),
                    CostPerUnit = Math.Round(catTarifa, 2),
                    TotalCost = Math.Round(cantidad * catTarifa, 2)
                });
            }
        }

        /// <summary>
        /// Stores the larger of the current and new values for the key. Values of zero or less are
        /// ignored, so they never create an entry.
        /// </summary>
        private static void AcumularMax(Dictionary<string, double> acumulado, string clave, double valor)
        {
            if (valor <= 0) return;
            acumulado[clave] = acumulado.TryGetValue(clave, out var d) ? Math.Max(d, valor) : valor;
        }

        /// <summary>
        /// Ranks the four role keys 0 to 3 to set the order of the Workers list, and ranks any
        /// other key 4.
        /// </summary>
        private static int DrawProducto(string rol) => rol switch
        {
            var r when r == StringTable.GetCachedString1068() => 0,
            var r when r == StringTable.GetCachedString1070() => 1,
            var r when r == StringTable.GetCachedString1072() => 2,
            var r when r == StringTable.GetCachedString1074() => 3,
            _ => 4
        };

        /// <summary>
        /// Takes the phase as the trimmed text before the first em dash, so "Carpintería — Planta
        /// 2" gives "Carpintería".
        /// </summary>
        private static string FaseDeActivity4D(Activity4D a)
        {
            var t = a?.Name ?? StringTable.DecodedString195();
            var guion = t.IndexOf('—');
            // The dash has to be past the first character. A name that starts with an em dash, or
            // that has none, is used whole after trimming.
            return guion > 0 ? t.Substring(0, guion).Trim() : t.Trim();
        }
        #endregion
    }
}
