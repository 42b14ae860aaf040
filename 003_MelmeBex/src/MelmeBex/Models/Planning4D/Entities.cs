/*
 * Data model for 4D planning. A Project4D holds the calendar, a flat list of activities, resource
 * pools and simulation settings, and is serialized with System.Text.Json. Activities form a tree
 * through ParentId and reference each other by Id in Dependency entries. Resource assignments
 * point into the pools by ResourceType and ResourceId. Each activity links Revit elements, and a
 * SimulationFrame records per-activity snapshots with element ids to show or hide at one date.
 * Members marked JsonIgnore are not serialized; the derived ones are recomputed on read, but
 * IsCriticalPath is simply lost on a save and reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace MelmeBex.Models.Planning4D
{
    /// <summary>Proyecto 4D completo con presupuesto, cronograma y recursos.</summary>
    public class Project4D
    {
        public string ProjectName { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// DateTime.Now and DateTime.Today give local times taken when each instance is created; a
        /// deserialized project overwrites them with its stored values.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.Now;
        public DateTime ModifiedDate { get; set; } = DateTime.Now;
        public DateTime ProjectStart { get; set; } = DateTime.Today;
        /// <summary>
        /// The default end is six calendar months after today; AddMonths clamps the day, so a start
        /// on the 31st can land on a shorter month's last day.
        /// </summary>
        public DateTime ProjectEnd { get; set; } = DateTime.Today.AddMonths(6);
        public double TotalBudget { get; set; }
        public WorkCalendar Calendar { get; set; } = new WorkCalendar();

        // ── WBS y Actividades ──
        public List<Activity4D> Activities { get; set; } = new List<Activity4D>();

        // ── Recursos ──
        public List<WorkerResource> Workers { get; set; } = new List<WorkerResource>();
        public List<EquipmentResource> Equipment { get; set; } = new List<EquipmentResource>();
        public List<MaterialResource> Materials { get; set; } = new List<MaterialResource>();

        // ── Configuración de simulación ──
        public SimulationSettings Simulation { get; set; } = new SimulationSettings();

        // ── Moneda ──
        public string CurrencySymbol { get; set; } = "S/.";
        public string CurrencyCode { get; set; } = "PEN";

        // ── Origen ──
        public string SourceFile { get; set; } = "";
        public string SourceFormat { get; set; } = "";
    }

    public class Activity4D
    {
        public int Id { get; set; }
        /// <summary>
        /// Null marks a top-level activity; otherwise it holds the Id of the parent activity.
        /// WBSLevel is stored separately and is not derived from this chain.
        /// </summary>
        public int? ParentId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public ActivityType Type { get; set; } = ActivityType.Construction;
        public int WBSLevel { get; set; }

        // ── Tiempo ──
        public DateTime PlannedStart { get; set; }
        public DateTime PlannedEnd { get; set; }
        /// <summary>
        /// Stored independently of PlannedStart and PlannedEnd; nothing here recomputes one from
        /// the others.
        /// </summary>
        public int PlannedDurationDays { get; set; }
        public DateTime? ActualStart { get; set; }
        public DateTime? ActualEnd { get; set; }
        public double PlannedProgress { get; set; }   // 0.0 - 1.0
        /// <summary>
        /// Must use the same scale as PlannedProgress, because ScheduleVariance and IsDelayed
        /// compare the two directly.
        /// </summary>
        public double ActualProgress { get; set; }

        // ── Costo ──
        public double UnitCost { get; set; }
        public double Quantity { get; set; }
        /// <summary>
        /// TotalCost is not computed from UnitCost times Quantity here, so callers must keep the
        /// three in step.
        /// </summary>
        public double TotalCost { get; set; }
        public double ActualCost { get; set; }

        // ── Dependencias ──
        public List<Dependency> Predecessors { get; set; } = new List<Dependency>();

        // ── Elementos Revit vinculados ──
        public List<RevitElementLink> LinkedElements { get; set; } = new List<RevitElementLink>();

        // ── Recursos asignados ──
        public List<ResourceAssignment> ResourceAssignments { get; set; } = new List<ResourceAssignment>();

        // ── Visualización 4D ──
        public string Unit { get; set; } = "glb";
        public string PriceSource { get; set; } = "";
        public double Crews { get; set; } = 1;         // cuadrillas asignadas
        /// <summary>
        /// Kept as a hex string and not validated here; a malformed value reaches its consumers
        /// unchanged.
        /// </summary>
        public string Color { get; set; } = "#32D74B"; // hex:#RRGGBB
        public double Opacity { get; set; } = 0.8;

        // ── Calculados ──
        [JsonIgnore] public int ElementosRevit => LinkedElements.Count(l => l.ElementId > 0);
        /// <summary>
        /// Positive when spending is under the planned total: 1000 planned and 800 spent gives 200.
        /// </summary>
        [JsonIgnore] public double CostVariance => TotalCost - ActualCost;
        [JsonIgnore] public double ScheduleVariance => PlannedProgress - ActualProgress;
        /// <summary>
        /// Compares progress fractions only, not dates: planned 0.5 and actual 0.4 gives true, with
        /// ScheduleVariance 0.1, whatever ActualStart or PlannedEnd say.
        /// </summary>
        [JsonIgnore] public bool IsDelayed => ActualProgress < PlannedProgress;
        /// <summary>
        /// Settable but excluded from JSON, so it must be set again after a project is loaded.
        /// </summary>
        [JsonIgnore] public bool IsCriticalPath { get; set; }
    }

    public class Dependency
    {
        public int PredecessorId { get; set; }
        public DependencyType Type { get; set; } = DependencyType.FS;
        /// <summary>
        /// Lag in whole days on the link; negative values are not rejected here.
        /// </summary>
        public int LagDays { get; set; } = 0;
    }

    /// <summary>Enlace a un elemento real de Revit (columna, viga, etc.)</summary>
    public class RevitElementLink
    {
        /// <summary>
        /// Revit element id as an int, the same form used by ElementosRevit and by the snapshot id
        /// lists; UniqueId is stored alongside it as a second identifier.
        /// </summary>
        public int ElementId { get; set; }
        public string UniqueId { get; set; } = "";
        public string CategoryName { get; set; } = "";
        public string FamilyName { get; set; } = "";
        public string TypeName { get; set; } = "";
        public string LevelName { get; set; } = "";
        public double LevelElevation { get; set; } = 0.0;
        public double Quantity { get; set; } = 0.0;
        public string QuantityUnit { get; set; } = "";
        public string ConstructionPhase { get; set; } = "";
    }

    /// <summary>Recurso: Mano de obra</summary>
    public class WorkerResource
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Specialty { get; set; } = "";
        public string Category { get; set; } = "";
        public double HourlyRate { get; set; }
        public double DailyRate { get; set; }
        public double Quantity { get; set; } = 1;      // cantidad disponible
        public int MaxHoursPerDay { get; set; } = 8;
        public bool IsAvailable { get; set; } = true;

        /// <summary>
        /// Daily cost for the whole group: 3 workers at 120 per day gives 360. HourlyRate and
        /// MaxHoursPerDay do not enter it.
        /// </summary>
        [JsonIgnore] public double CostoDiario => Quantity * DailyRate;
    }

    /// <summary>Recurso: Equipo y maquinaria</summary>
    public class EquipmentResource
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
        public double Quantity { get; set; } = 1;
        public string Unit { get; set; } = "hm"; // hora-máquina
        public double HourlyRate { get; set; }
        public double DailyRate { get; set; }
        public double Days { get; set; }
        public bool IsAvailable { get; set; } = true;

        /// <summary>
        /// Amount over the whole period: 2 units at 500 per day for 10 days gives 10000. HourlyRate
        /// does not enter this product.
        /// </summary>
        [JsonIgnore] public double Importe => Quantity * DailyRate * Days;
    }

    /// <summary>Recurso: Material</summary>
    public class MaterialResource
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Unit { get; set; } = "";
        public double UnitPrice { get; set; }
        public double QuantityOnHand { get; set; }
        public string Supplier { get; set; } = "";

        /// <summary>
        /// Value of the stock on hand: 200 units at 25 gives 5000.
        /// </summary>
        [JsonIgnore] public double Importe => UnitPrice * QuantityOnHand;
    }

    /// <summary>Asignación de recurso a una actividad.</summary>
    public class ResourceAssignment
    {
        public ResourceType ResourceType { get; set; }
        public int ResourceId { get; set; }
        public string ResourceName { get; set; } = "";
        public double Quantity { get; set; }
        public double CostPerUnit { get; set; }
        /// <summary>
        /// Stored, not derived from Quantity times CostPerUnit.
        /// </summary>
        public double TotalCost { get; set; }
    }

    /// <summary>Calendario laboral del proyecto.</summary>
    public class WorkCalendar
    {
        public int HoursPerDay { get; set; } = 8;
        /// <summary>
        /// DayStart to DayEnd spans nine hours by default while HoursPerDay is 8; the two are
        /// independent settings.
        /// </summary>
        public TimeSpan DayStart { get; set; } = new TimeSpan(8, 0, 0);
        public TimeSpan DayEnd { get; set; } = new TimeSpan(17, 0, 0);
        public bool WorkSaturday { get; set; } = true;
        public bool WorkSunday { get; set; }
        public List<DateTime> Holidays { get; set; } = new List<DateTime>();
    }

    /// <summary>Configuración de la simulación 4D.</summary>
    public class SimulationSettings
    {
        public double SpeedMultiplier { get; set; } = 1;
        public int FrameIntervalMs { get; set; } = 100;

        // ── Colores por estado ──
        public string ColorNotStarted { get; set; } = "#D2D2D7";
        public string ColorInProgress { get; set; } = "#0A84FF";
        public string ColorCompleted { get; set; } = "#32D74B";
        public string ColorDelayed { get; set; } = "#FF453A";
        public string ColorCritical { get; set; } = "#FF9F0A";

        // ── Opacidades por estado ──
        public double OpacityNotStarted { get; set; } = 0.15;
        public double OpacityInProgress { get; set; } = 0.85;
        public double OpacityCompleted { get; set; } = 1;
        public double OpacityDelayed { get; set; } = 0.9;

        public bool ShowProgressOverlay { get; set; } = true;
        public bool AnimateElements { get; set; } = true;
        public bool ShowCriticalPath { get; set; } = true;
        public FutureElementMode FutureMode { get; set; } = FutureElementMode.Ghost;
    }

    /// <summary>Estado del proyecto en una fecha de la simulación.</summary>
    public class SimulationFrame
    {
        public DateTime SimulationDate { get; set; }
        /// <summary>
        /// Project-wide figures for SimulationDate; ActivityStates holds the per-activity detail
        /// for the same date.
        /// </summary>
        public double TotalProgress { get; set; }
        public double TotalCostToDate { get; set; }
        public int ActiveActivities { get; set; }
        public int CompletedActivities { get; set; }
        public int DelayedActivities { get; set; }
        public List<ActivitySnapshot> ActivityStates { get; set; } = new List<ActivitySnapshot>();
    }

    /// <summary>Estado de una actividad dentro de un cuadro de simulación.</summary>
    public class ActivitySnapshot
    {
        public int ActivityId { get; set; }
        public string ActivityName { get; set; } = "";
        public double Progress { get; set; }
        public ActivityStatus Status { get; set; }
        public string Color { get; set; } = "";
        /// <summary>
        /// Element ids in the same int form as RevitElementLink.ElementId, split into those to show
        /// and those to hide at this frame.
        /// </summary>
        public List<int> VisibleElementIds { get; set; } = new List<int>();
        public List<int> HiddenElementIds { get; set; } = new List<int>();
    }
}
