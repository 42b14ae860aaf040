/*
 * Holds the slab-layout settings, checks them against fixed limits, and handles Revit failures
 * raised while the layout is committed. SlabRebarSettings keeps brick, joist, bar, spacer and
 * material values in private fields that start with working defaults. ApplyJoistDefaults derives
 * the bar spacings from the brick and joist sizes, and Validate should pass before placement uses
 * the values. FailureHandler is attached to the transaction: it deletes warnings, resolves or
 * deletes failing elements for errors, and decides whether to commit or roll back. GetSummary
 * reports counters that add up across every call on one handler instance.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Windows;
using App.Resources;
using Diagnostics2;
using MelmeBex.Models.Ladrillo;

namespace Addin.BrickPlacement
{
    public sealed class ContinuityOptions
    {
        public bool Continuo { get; set; }

        /// <summary>
        /// Null when no reason is given; Continuo starts false because there is no initializer.
        /// </summary>
        public MotivoContinuo? Motivo { get; set; }

        public ContinuityOptions() { }
    }

    /// <summary>
    /// One instance can be reused across transactions, so its counters and set of logged messages
    /// are never reset.
    /// </summary>
    public class FailureHandler : IFailuresPreprocessor
    {
        private int _warningsDeleted = 0;
        private int _errorsHandled = 0;
        /// <summary>
        /// Distinct warning texts already logged, so a warning that repeats is counted every time
        /// but written to the debug log only once.
        /// </summary>
        private readonly HashSet<string> _suppressedMessages = new HashSet<string>();
        public FailureHandler() { }

        public int WarningsDeleted => _warningsDeleted;

        /// <summary>
        /// Returns ProceedWithRollBack if any error could not be handled or anything throws,
        /// ProceedWithCommit if at least one error was handled, and Continue when there were only
        /// warnings or no failures.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            try
            {
                IList<FailureMessageAccessor> fallas = failuresAccessor.GetFailureMessages();
                bool hay_errores_sin_resolucion = false;
                bool hubo_demolicion_de_elementos = false;

                foreach (FailureMessageAccessor f in fallas)
                {
                    FailureSeverity severity = f.GetSeverity();
                    string descripcion = f.GetDescriptionText();

                    // Warnings are removed outright, so they never reach the user or stop the
                    // commit.
                    if (severity == FailureSeverity.Warning)
                    {
                        // Las advertencias se silencian (no son errores bloqueantes).
                        failuresAccessor.DeleteWarning(f);
                        System.Threading.Interlocked.Increment(ref _warningsDeleted);

                        // Log breve de cada mensaje distinto para diagnostico post-mortem.
                        if (_suppressedMessages.Add(descripcion))
                        {
                            Logger2.LogDebug(StringTable.GetString5446() + descripcion);
                        }
                    }
                    else if (severity == FailureSeverity.Error)
                    {
                        // Each error is tried in two stages, and the first one that succeeds marks
                        // it handled.
                        bool resuelto = false;

                        // 1. Preferir resolucion provista por Revit.
                        if (f.HasResolutions())
                        {
                            try
                            {
                                failuresAccessor.ResolveFailure(f);
                                System.Threading.Interlocked.Increment(ref _errorsHandled);
                                Logger2.LogDebug(StringTable.GetString5447() + descripcion);
                                resuelto = true;
                            }
                            catch (System.Exception ex)
                            {
                                ErrorLogger.LogException(StringTable.DecodedString258(), StringTable.GetString5448(), ex);
                            }
                        }

                        // 2. Fallback: solo si no hay resolucion => borrar los elementos fallidos.
                        if (!resuelto)
                        {
                            try
                            {
                                // With a null or empty id collection nothing is deleted and the
                                // error stays unresolved, which forces a rollback.
                                ICollection<ElementId> ids = f.GetFailingElementIds();
                                if (ids != null && ids.Count > 0)
                                {
                                    // The ids are copied into a new List because DeleteElements
                                    // takes an IList while GetFailingElementIds returns an
                                    // ICollection.
                                    failuresAccessor.DeleteElements(new List<ElementId>(ids));
                                    // Counts one per failure, not one per deleted element; the
                                    // element count only goes into the log line.
                                    System.Threading.Interlocked.Increment(ref _errorsHandled);
                                    Logger2.LogWarning(string.Format(StringTable.GetString5449(), ids.Count, descripcion), null);
                                    resuelto = true;
                                }
                            }
                            catch (System.Exception ex)
                            {
                                Logger2.LogDebug(StringTable.GetString5450() + ex.Message);
                            }
                        }

                        // One unresolved error is enough to roll back the whole transaction, even
                        // if other errors in the same batch were handled.
                        if (!resuelto)
                        {
                            hay_errores_sin_resolucion = true;
                            Logger2.LogDebug(StringTable.GetString5451() + descripcion);
                        }
                        else
                        {
                            // Set after either a Revit resolution or an element deletion, so both
                            // paths lead to ProceedWithCommit.
                            hubo_demolicion_de_elementos = true;
                        }
                    }
                }

                // Rollback is checked first, so it wins when handled and unhandled errors occur
                // together.
                if (hay_errores_sin_resolucion) return FailureProcessingResult.ProceedWithRollBack;
                if (hubo_demolicion_de_elementos) return FailureProcessingResult.ProceedWithCommit;
            }
            catch (System.Exception ex)
            {
                Logger2.LogDebug(StringTable.GetString5452() + ex.Message);
                // Any unexpected exception while reading or changing failures discards the
                // transaction instead of committing it half-processed.
                return FailureProcessingResult.ProceedWithRollBack;
            }
            return FailureProcessingResult.Continue;
        }

        /// <summary>
        /// Both counters are cumulative for this instance, not for the last transaction only.
        /// </summary>
        public string GetSummary()
        {
            return string.Format(StringTable.GetString5453(), _warningsDeleted, _errorsHandled);
        }
    }

    /// <summary>
    /// Every property is a plain pass-through to a private field declared at the end of the class,
    /// so a new instance carries the defaults set there.
    /// </summary>
    public class SlabRebarSettings
    {
        public DirectionSettings DireccionViguetas
        {
            get => acbm;
            set => acbm = value;
        }

        public double BrickLength
        {
            get => toqueFt;
            set => toqueFt = value;
        }

        public double BrickWidth
        {
            get => recFt;
            set => recFt = value;
        }

        public double BrickHeight
        {
            get => encimaFt;
            set => encimaFt = value;
        }

        public double JoistSpacing
        {
            get => nzonaFt;
            set => nzonaFt = value;
        }

        public string MaterialName
        {
            get => matEps;
            set => matEps = value;
        }

        public bool VaciarLosa
        {
            get => parcialCont;
            set => parcialCont = value;
        }

        public Autodesk.Revit.DB.FamilySymbol SimboloFamilia
        {
            get => mTypObj;
            set => mTypObj = value;
        }

        public double BarLength
        {
            get => ancho;
            set => ancho = value;
        }

        public double PositiveDiameter
        {
            get => dbarrosCont;
            set => dbarrosCont = value;
        }

        public double NegativeDiameter
        {
            get => dbarrosDisc;
            set => dbarrosDisc = value;
        }

        public double PositiveSpacing
        {
            get => epacY;
            set => epacY = value;
        }

        public double NegativeSpacing
        {
            get => epacYDisc;
            set => epacYDisc = value;
        }

        public double FirstRebarOffset
        {
            get => zapatasX;
            set => zapatasX = value;
        }

        public double Cover
        {
            get => prof;
            set => prof = value;
        }

        public bool PlacePositive
        {
            get => aplicarGen;
            set => aplicarGen = value;
        }

        public bool PlaceNegative
        {
            get => aplicarSolu;
            set => aplicarSolu = value;
        }

        public bool AutoSplice
        {
            get => traslapar;
            set => traslapar = value;
        }

        public bool PositivoContinuo
        {
            get => contPos;
            set => contPos = value;
        }

        public bool NegativoContinuo
        {
            get => contNeg;
            set => contNeg = value;
        }

        public double BastonDiameter
        {
            get => dBastonM;
            set => dBastonM = value;
        }

        public double BalancinDiameter
        {
            get => dBalancinM;
            set => dBalancinM = value;
        }

        public double DivisorBaston
        {
            get => divBastonM;
            set => divBastonM = value;
        }

        public double DivisorBalancin
        {
            get => divBalancinM;
            set => divBalancinM = value;
        }

        public bool PlaceTemperature
        {
            get => aplicarTemp;
            set => aplicarTemp = value;
        }

        public double TemperatureDiameter
        {
            get => dTempM;
            set => dTempM = value;
        }

        public double TemperatureSpacing
        {
            get => epacZ;
            set => epacZ = value;
        }

        public bool PlaceDados
        {
            get => poner_blasones;
            set => poner_blasones = value;
        }

        public bool PlaceDadosTemperatura
        {
            get => poner_dados_temp;
            set => poner_dados_temp = value;
        }

        public double DadoLado
        {
            get => lado_blason;
            set => lado_blason = value;
        }

        public double DadoSeparacion
        {
            get => sep_blasones;
            set => sep_blasones = value;
        }

        public bool DadoAlambre
        {
            get => dado_alambre;
            set => dado_alambre = value;
        }

        // Parametros estructurales del concreto y el acero.
        public double Fc
        {
            get => fc;
            set => fc = value;
        }

        public double Fy
        {
            get => fy;
            set => fy = value;
        }

        /// <summary>
        /// Places one bar per brick-plus-joist module and starts half a joist past the first brick.
        /// With the defaults, width 0.3 and joist 0.1 give both spacings 0.4 and the first offset
        /// 0.3 + 0.05 = 0.35, the same as the field defaults.
        /// </summary>
        public void ApplyJoistDefaults()
        {
            PositiveSpacing = BrickWidth + JoistSpacing;
            NegativeSpacing = BrickWidth + JoistSpacing;
            FirstRebarOffset = BrickWidth + JoistSpacing / 2.0;
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, so mensaje names only the first value
        /// out of range.
        /// </summary>
        public bool Validate(out string mensaje)
        {
            mensaje = StringTable.DecodedString195();
            if (BrickLength <= 0 || BrickLength > 1.5) { mensaje = StringTable.GetString5454(); return false; }
            if (BrickWidth <= 0 || BrickWidth > 1.5) { mensaje = StringTable.GetString5455(); return false; }
            if (BrickHeight <= 0 || BrickHeight > 0.5) { mensaje = StringTable.GetString5456(); return false; }
            if (JoistSpacing < 0.05 || JoistSpacing > 0.5) { mensaje = StringTable.GetString5457(); return false; }

            // When no positive, negative or temperature steel is placed, the bar, cover and spacer
            // values are not checked at all.
            bool aplicar_acero = PlacePositive || PlaceNegative || PlaceTemperature;
            if (!aplicar_acero) return true;

            // Diameters, divisors, temperature spacing, Fc and Fy have no bounds in this method.
            if (BarLength < 1.0 || BarLength > 20.0) { mensaje = StringTable.GetString5458(); return false; }
            if (PositiveSpacing < 0.05 || PositiveSpacing > 2.0) { mensaje = StringTable.GetString5459(); return false; }
            if (NegativeSpacing < 0.05 || NegativeSpacing > 2.0) { mensaje = StringTable.GetString5460(); return false; }
            if (Cover < 0.01 || Cover > 0.10) { mensaje = StringTable.GetString5461(); return false; }

            // The spacer size and separation only matter when either kind of spacer is placed.
            bool hay_dados = PlaceDados || PlaceDadosTemperatura;
            if (hay_dados && (DadoLado < 0.02 || DadoLado > 0.15)) { mensaje = StringTable.GetString5462(); return false; }
            if (hay_dados && (DadoSeparacion < 0.3 || DadoSeparacion > 3.0)) { mensaje = StringTable.GetString5463(); return false; }

            return true;
        }

        private DirectionSettings acbm = DirectionSettings.Automatica;
        /// <summary>
        /// Brick and joist defaults: 0.3 by 0.3 by 0.15 with a 0.1 joist, all inside the Validate
        /// limits.
        /// </summary>
        private double toqueFt = 0.3;   // 30 cm
        private double recFt = 0.3;     // 30 cm
        private double encimaFt = 0.15; // 15 cm
        private double nzonaFt = 0.1;   // 10 cm
        private string matEps = StringTable.DecodedString195();
        private bool parcialCont = true;

        /// <summary>
        /// Bar length 9.0, bar spacings 0.40 and offset 0.35 match what ApplyJoistDefaults gives
        /// for the brick defaults, and 0.02 cover is inside the 0.01–0.10 range.
        /// </summary>
        private double ancho = 9.0;
        private double dbarrosCont = 0.008;
        private double dbarrosDisc = 0.008;
        private double epacY = 0.40;
        private double epacYDisc = 0.40;
        private double zapatasX = 0.35;
        private double prof = 0.02;
        private bool aplicarGen = true;
        private bool aplicarSolu = true;
        private bool traslapar = true;
        /// <summary>
        /// Positive bars start not continuous while negative bars start continuous.
        /// </summary>
        private bool contPos;
        private bool contNeg = true;

        private double dBastonM = 0.0095;
        private double dBalancinM = 0.0095;
        /// <summary>
        /// Divisors for the baston and balancin bars, 4 and 3 by default; nothing in this class
        /// bounds them.
        /// </summary>
        private double divBastonM = 4.0;
        private double divBalancinM = 3.0;

        private bool aplicarTemp = true;
        private double dTempM = 0.00635;  // 1/4" varilla temperatura/distribución
        /// <summary>
        /// Temperature spacing has no initializer and starts at zero, so it must be set before it
        /// is used as a spacing.
        /// </summary>
        private double epacZ;

        /// <summary>
        /// Both spacer kinds start off, so the spacer checks in Validate are skipped until one is
        /// turned on.
        /// </summary>
        private bool poner_blasones;
        private bool poner_dados_temp;
        private double lado_blason = 0.05;
        private double sep_blasones = 1.00;
        private bool dado_alambre = true;

        // --- Parámetros estructurales ---
        private double fc = 210.0;  // kg/cm² (210 default)
        private double fy = 4200.0;  // kg/cm² (4200 default)

        /// <summary>
        /// Starts null, so callers must set a family type before placing anything that needs one.
        /// </summary>
        private Autodesk.Revit.DB.FamilySymbol mTypObj = null;

    }
}
