/*
 * Holds the inputs and results of a water-pipe sizing run as mutable property classes; none of
 * them computes flow or loss itself, they only store values and derive checks from them. A
 * PipeSegment describes one stretch of pipe. A SegmentCalculation wraps a segment with nullable
 * results that stay null until assigned, plus two review flags. A PlumbingProject carries the
 * run's parameters and fills its two tables when it is constructed. A PipeRun keeps an ordered
 * list of SegmentCalculation and derives the summary from it: final pressure comes from the last
 * element, and total loss exists only when every loss is known.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Electrical.Catalog
{
    /// <summary>
	/// Especificación de una tubería disponible: diámetro en mm y velocidad máxima admisible en m/s.
	/// </summary>
	public sealed class VelocityLimit
    {
        /// <summary>Diametro Mm.</summary>
        public double DiametroMm
        {
            get
            {
                return this.diametroMm;
            }
            set
            {
                this.diametroMm = value;
            }
        }

        /// <summary>Vmax Ms.</summary>
        public double VmaxMs
        {
            get
            {
                return this.vmaxMs;
            }
            set
            {
                this.vmaxMs = value;
            }
        }

        /// <summary>
        /// The backing fields are hidden from the debugger so that only the public properties show
        /// up when inspecting an instance.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private double diametroMm;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private double vmaxMs;
    }
    /// <summary>
	/// Un tramo de la red como recibe el cálculo.
	/// </summary>
    public sealed class PipeSegment
    {
        /// <summary>Id.</summary>
        public long Id
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

        /// <summary>Nombre general.</summary>
        public string Nombre
        {
            get
            {
                return this.nombre;
            }
            set
            {
                this.nombre = value;
            }
        }

        /// <summary>Material.</summary>
        public string Material
        {
            get
            {
                return this.material;
            }
            set
            {
                this.material = value;
            }
        }

        /// <summary>
        /// Length of the segment; nothing here checks its sign or range, and any value assigned is
        /// stored as given.
        /// </summary>
        public double LargoM
        {
            get
            {
                return this.largoM;
            }
            set
            {
                this.largoM = value;
            }
        }

        /// <summary>Diametro Mm.</summary>
        public double DiametroMm
        {
            get
            {
                return this.diametroMm;
            }
            set
            {
                this.diametroMm = value;
            }
        }

        /// <summary>
        /// Accumulated units for the segment as assigned by the caller; it is stored without
        /// validation and may be fractional since it is a double.
        /// </summary>
        public double UnidadesAcumuladas
        {
            get
            {
                return this.unidadesAcumuladas;
            }
            set
            {
                this.unidadesAcumuladas = value;
            }
        }

        /// <summary>Cota Inicio M.</summary>
        public double CotaInicioM
        {
            get
            {
                return this.cotaInicioM;
            }
            set
            {
                this.cotaInicioM = value;
            }
        }

        /// <summary>Cota Fin M.</summary>
        public double CotaFinM
        {
            get
            {
                return this.cotaFinM;
            }
            set
            {
                this.cotaFinM = value;
            }
        }

        /// <summary>
        /// Desnivel del tramo: si es positivo el agua sube al final.
        /// </summary>
        public double DesnivelM
        {
            // Computed on every read and never stored, so it always follows the current
            // elevations; for example, CotaInicioM 3.0 and CotaFinM 5.5 give 2.5, while swapping
            // them gives -2.5.
            get
            {
                return this.CotaFinM - this.CotaInicioM;
            }
        }

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private long id;

        /// <summary>
        /// Name and material start from the value StringTable.GetString56 returns, not from null,
        /// and keep it until a caller assigns something else.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private string nombre = global::App.Text.StringTable.GetString56();

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private string material = global::App.Text.StringTable.GetString56();

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private double largoM;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private double diametroMm;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private double unidadesAcumuladas;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private double cotaInicioM;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private double cotaFinM;
    }
    /// <summary>
	/// Resultado hidráulico de un tramo.
	/// </summary>
    public sealed class SegmentCalculation
    {
        /// <summary>Tramo.</summary>
        public PipeSegment Tramo
        {
            get
            {
                return this.tramo;
            }
            set
            {
                this.tramo = value;
            }
        }

        /// <summary>Caudal Ls.</summary>
        public double? CaudalLs
        {
            get
            {
                return this.caudalLs;
            }
            set
            {
                this.caudalLs = value;
            }
        }

        /// <summary>Velocidad Ms.</summary>
        public double? VelocidadMs
        {
            get
            {
                return this.velocidadMs;
            }
            set
            {
                this.velocidadMs = value;
            }
        }

        /// <summary>
        /// Loss stays null until assigned, and a null loss here makes both Completo and the run's
        /// PerdidaTotalM report the result as unknown.
        /// </summary>
        public double? PerdidaM
        {
            get
            {
                return this.perdidaM;
            }
            set
            {
                this.perdidaM = value;
            }
        }

        /// <summary>Presion Inicio M.</summary>
        public double? PresionInicioM
        {
            // The two pressures are not part of Completo, so a segment can count as complete while
            // its pressures are still null.
            get
            {
                return this.presionInicioM;
            }
            set
            {
                this.presionInicioM = value;
            }
        }

        /// <summary>Presion Fin M.</summary>
        public double? PresionFinM
        {
            get
            {
                return this.presionFinM;
            }
            set
            {
                this.presionFinM = value;
            }
        }

        /// <summary>Vmax Ms.</summary>
        public double VmaxMs
        {
            // Velocity limit that VelocidadAlta compares against; it defaults to 0, so until it is
            // set any positive velocity counts as high.
            get
            {
                return this.vmaxMs;
            }
            set
            {
                this.vmaxMs = value;
            }
        }

        /// <summary>Caudal En Revision.</summary>
        public bool CaudalEnRevision
        {
            // These two flags are plain stored booleans with no logic attached; PipeRun.EnRevision
            // and PipeRun.SinC just filter on them.
            get
            {
                return this.caudalEnRevision;
            }
            set
            {
                this.caudalEnRevision = value;
            }
        }

        /// <summary>Sin Coeficiente C.</summary>
        public bool SinCoeficienteC
        {
            get
            {
                return this.sinCoeficienteC;
            }
            set
            {
                this.sinCoeficienteC = value;
            }
        }

        /// <summary>
        /// True only when a velocity is present and exceeds VmaxMs by more than 1E-09, so a
        /// velocity equal to the limit is not flagged; with VmaxMs 2.5, a velocity of 2.5 gives
        /// false and 2.51 gives true.
        /// </summary>
        public bool VelocidadAlta
        {
            get
            {
                return this.VelocidadMs != null && this.VelocidadMs.Value > this.VmaxMs + 1E-09;
            }
        }

        /// <summary>
        /// True only when a velocity is present and below 0.599999999, so exactly 0.6 is not
        /// flagged while 0.59 is; a null velocity makes both this and VelocidadAlta false.
        /// </summary>
        public bool VelocidadBaja
        {
            get
            {
                return this.VelocidadMs != null && this.VelocidadMs.Value < 0.599999999;
            }
        }

        /// <summary>
        /// Requires flow, velocity and loss all to be non-null; a single missing value makes the
        /// segment incomplete.
        /// </summary>
        public bool Completo
        {
            get
            {
                return this.CaudalLs != null && this.VelocidadMs != null && this.PerdidaM != null;
            }
        }

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private PipeSegment tramo;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private double? caudalLs;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private double? velocidadMs;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private double? perdidaM;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private double? presionInicioM;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private double? presionFinM;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private double vmaxMs;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool caudalEnRevision;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool sinCoeficienteC;
    }
    /// <summary>
	/// Parámetros del cálculo.
	/// </summary>
    public sealed class PlumbingProject
    {
        /// <summary>Alimentacion.</summary>
        public SupplyKind Alimentacion
        {
            get
            {
                return this.alimentacion;
            }
            set
            {
                this.alimentacion = value;
            }
        }

        /// <summary>
        /// Inlet pressure defaults to 0 and is stored as given, whatever the supply kind.
        /// </summary>
        public double PresionEntradaM
        {
            get
            {
                return this.presionEntradaM;
            }
            set
            {
                this.presionEntradaM = value;
            }
        }

        /// <summary>
        /// Lookups ignore case under the current culture, so "PVC" and "pvc" hit the same entry;
        /// assigning a new dictionary through the setter replaces this comparer with whatever that
        /// dictionary uses.
        /// </summary>
        public Dictionary<string, double> CoeficienteC
        {
            get
            {
                return this.coeficienteC;
            }
            set
            {
                this.coeficienteC = value;
            }
        }

        /// <summary>Hunter.</summary>
        public List<TankValveState> Hunter
        {
            get
            {
                return this.hunter;
            }
            set
            {
                this.hunter = value;
            }
        }

        /// <summary>Velocidades.</summary>
        public List<VelocityLimit> Velocidades
        {
            get
            {
                return this.velocidades;
            }
            set
            {
                this.velocidades = value;
            }
        }

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private SupplyKind alimentacion = SupplyKind.Tanque;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private double presionEntradaM;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private Dictionary<string, double> coeficienteC = new Dictionary<string, double>(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// Both tables are filled once, when the project is constructed, from PlumbingNorms; the
        /// setters can replace them afterwards.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private List<TankValveState> hunter = PlumbingNorms.PressureTableRows();

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private List<VelocityLimit> velocidades = PlumbingNorms.PipeSizeTable();
    }
    /// <summary>Serie calculada.</summary>
    public sealed class PipeRun
    {
        /// <summary>Tramos.</summary>
        public List<SegmentCalculation> Tramos
        {
            get
            {
                return this.tramos;
            }
            set
            {
                this.tramos = value;
            }
        }

        /// <summary>Con Velocidad Alta.</summary>
        public IEnumerable<SegmentCalculation> ConVelocidadAlta
        {
            // These filters are lazy LINQ queries that are evaluated again on every enumeration,
            // so they reflect the flags and velocities as they are at that moment, not when the
            // property was read.
            get
            {
                return this.Tramos.Where((SegmentCalculation a) => a.VelocidadAlta);
            }
        }

        /// <summary>Con Velocidad Baja.</summary>
        public IEnumerable<SegmentCalculation> ConVelocidadBaja
        {
            get
            {
                return this.Tramos.Where((SegmentCalculation a) => a.VelocidadBaja);
            }
        }

        /// <summary>Revision.</summary>
        public IEnumerable<SegmentCalculation> EnRevision
        {
            get
            {
                return this.Tramos.Where((SegmentCalculation a) => a.CaudalEnRevision);
            }
        }

        /// <summary>Sin Coeficiente C.</summary>
        public IEnumerable<SegmentCalculation> SinC
        {
            get
            {
                return this.Tramos.Where((SegmentCalculation a) => a.SinCoeficienteC);
            }
        }

        /// <summary>
        /// Takes the PresionFinM of the last element of Tramos, so the order of the list decides
        /// which segment counts as the end of the run; an empty list gives null, and so does a last
        /// segment whose end pressure was never set.
        /// </summary>
        public double? PresionFinalM
        {
            get
            {
                double? result;
                if (this.Tramos.Count == 0)
                {
                    result = default(double?);
                }
                else
                {
                    result = this.Tramos[this.Tramos.Count - 1].PresionFinM;
                }
                return result;
            }
        }

        /// <summary>
        /// Returns null as soon as any segment lacks a loss, otherwise the sum; losses 1.2 and 0.8
        /// give 2.0, and an empty list gives 0 rather than null because Any is false and Sum over
        /// nothing is 0.
        /// </summary>
        public double? PerdidaTotalM
        {
            get
            {
                return this.Tramos.Any((SegmentCalculation a) => a.PerdidaM == null) ? default(double?) : new double?(this.Tramos.Sum((SegmentCalculation a) => a.PerdidaM.Value));
            }
        }

        /// <summary>
        /// Requires a known final pressure of at least 2.0; a null final pressure, including the
        /// empty-run case, makes this false, and exactly 2.0 passes.
        /// </summary>
        public bool PresionSuficiente
        {
            get
            {
                return this.PresionFinalM != null && this.PresionFinalM.Value >= 2.0;
            }
        }

        /// <summary>
        /// The Count check matters because All returns true on an empty list, so without it a run
        /// with no segments would report itself complete.
        /// </summary>
        public bool Completo
        {
            get
            {
                return this.Tramos.Count > 0 && this.Tramos.All((SegmentCalculation a) => a.Completo);
            }
        }

        /// <summary>
        /// Starts as an empty list so every derived property works on a new run: PresionFinalM is
        /// null, PerdidaTotalM is 0, and Completo and PresionSuficiente are false.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private List<SegmentCalculation> tramos = new List<SegmentCalculation>();
    }
}
