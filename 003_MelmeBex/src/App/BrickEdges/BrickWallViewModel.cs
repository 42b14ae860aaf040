/*
 * Holds the state of a brick wall setup form and turns it into a wall request for the bond
 * pipeline. The axis arrives in one of two ways. ApplyAxis sets a free axis, which SetAlignPerp
 * and ApplyTopZ can then refine. ApplyHostWall sets wall mode, which hides the face pickers and
 * forces course laying. BuildRequest reads every setting plus the private top and face values,
 * converting centimetres to metres, and RunAsync hands that request to the engine. CaptureState
 * and RestoreState copy the user settings to and from a BrickSettings object, storing enums by
 * their names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Masonry;
using MelmeBex.Localization;
using MelmeBex.Models.SmartBrick;

namespace App.BrickEdges
{
    public sealed class BrickWallViewModel : ObservableObject
    {
        /// <summary>
        /// Set once in the constructor and never null afterwards, so RunAsync needs no null check.
        /// </summary>
        private readonly IBrickWallEngine _engine;
        /// <summary>
        /// Used as the toothing depth when toothing is switched on while the current depth is zero
        /// or negative.
        /// </summary>
        public const double DefaultDentadoCm = 5.0;

        /// <summary>
        /// Top elevation picked by the user. When it is set, BuildRequest derives the height from
        /// it and sets ReachTop. ApplyAxis and ApplyHostWall both clear it.
        /// </summary>
        private double? _topZ;
        /// <summary>
        /// Perpendicular offset of a chosen face, passed on as AlignFacePerpM. It is cleared
        /// whenever the axis or the alignment changes.
        /// </summary>
        private double? _alignPerpM;
        private string _geometryText = Lang.Get("sb.geo.none");
        private string _progressStage = string.Empty;
        private bool _isBusy;
        private double _progressValue;

        public BrickWallViewModel(IBrickWallEngine engine)
        {
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        }

        public WallAxis? Axis { get; private set; }
        public string GeometryText { get => _geometryText; private set => SetProperty(ref _geometryText, value); }

        /// <summary>
        /// The four visibility flags and BondEnabled are computed from this value, so a mode switch
        /// must raise their change notices by hand.
        /// </summary>
        public bool IsWallMode
        {
            get => _isWallMode;
            private set
            {
                if (SetProperty(ref _isWallMode, value))
                {
                    OnPropertyChanged(nameof(ShowFacePickers));
                    OnPropertyChanged(nameof(HeightEnabled));
                    OnPropertyChanged(nameof(ShowGeometry));
                    OnPropertyChanged(nameof(ShowAlignment));
                    OnPropertyChanged(nameof(BondEnabled));
                }
            }
        }
        private bool _isWallMode;

        public bool ShowFacePickers => !IsWallMode;
        public bool HeightEnabled => !IsWallMode;
        public bool ShowGeometry => !IsWallMode;
        public bool ShowAlignment => !IsWallMode;

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        public double ProgressValue
        {
            get => _progressValue;
            set => SetProperty(ref _progressValue, value);
        }

        public string ProgressStage
        {
            get => _progressStage;
            set => SetProperty(ref _progressStage, value);
        }

        /// <summary>
        /// Starts over from a new axis: earlier picks are cleared and free mode is restored. For
        /// example, TopeZ 3.10 with BaseZ 0.20 gives a difference of 2.90, which is above 0.30, so
        /// the top is applied and CustomHeightM becomes 2.9. A difference of 0.30 or less ignores
        /// the top and leaves CustomHeightM unchanged.
        /// </summary>
        public void ApplyAxis(WallAxis? wall)
        {
            Axis = wall;
            _topZ = null;
            _alignPerpM = null;
            IsWallMode = false;
            GeometryText = wall == null
                ? Lang.Get("sb.geo.none")
                : string.Format(Lang.Get("sb.geo.confirmed"), wall.Length);
            var topZ = wall?.TopeZ;
            // The null-forgiving operator holds here because topZ can only have a value when wall
            // is not null.
            if (topZ.HasValue && topZ.Value - wall!.BaseZ > 0.30)
            {
                ApplyTopZ(topZ.Value);
                CustomHeightM = Math.Round(topZ.Value - wall.BaseZ, 2);
            }
            // CanCreate depends on Axis, and Axis raises no notification of its own.
            OnPropertyChanged(nameof(CanCreate));
        }

        /// <summary>
        /// In wall mode the height comes from heightM. A heightM of 0.05 or less leaves
        /// CustomHeightM as it was, but the text still shows heightM.
        /// </summary>
        public void ApplyHostWall(WallAxis wall, double heightM)
        {
            Axis = wall;
            _topZ = null;          // modo PARED: altura = la del propio muro (heightM)
            _alignPerpM = null;
            IsWallMode = true;
            if (heightM > 0.05) CustomHeightM = Math.Round(heightM, 2);
            GeometryText = string.Format(Lang.Get("sb.geo.wall"), wall.Length, heightM);
            OnPropertyChanged(nameof(CanCreate));
        }

        /// <summary>
        /// Ignored when there is no axis. The offset stays until the axis or the alignment changes.
        /// </summary>
        public void SetAlignPerp(double perpM)
        {
            if (Axis == null) return;
            _alignPerpM = perpM;
            GeometryText = string.Format(Lang.Get("sb.geo.focused"), Axis.Length);
        }

        /// <summary>
        /// Ignored when there is no axis. The displayed height is clamped to at least 0.05 m, so
        /// topZ 0.02 with BaseZ 0 shows 0.05.
        /// </summary>
        public void ApplyTopZ(double topZ)
        {
            if (Axis == null) return;
            _topZ = topZ;
            double h = Math.Max(0.05, topZ - Axis.BaseZ);
            GeometryText = string.Format(Lang.Get("sb.geo.tap2"), Axis.Length, h);
        }

        // ---------- Familias ----------
        public ObservableCollection<ElementDimensions> Families { get; } = new();

        private ElementDimensions? _selectedFamily;
        public ElementDimensions? SelectedFamily
        {
            get => _selectedFamily;
            set
            {
                // CanCreate needs a family, so the button state must refresh when the selection
                // changes.
                if (SetProperty(ref _selectedFamily, value))
                    OnPropertyChanged(nameof(CanCreate));
            }
        }

        // ---------- Ajuste de obra ----------
        private double _customHeightM = 2.40;
        private double _jointHorizontalCm = 1.5;
        private double _jointVerticalCm = 1.5;
        private double _dentadoCm = 5.0;
        private bool _dentado;

        public double CustomHeightM
        {
            get => _customHeightM;
            set => SetProperty(ref _customHeightM, value);
        }

        public IReadOnlyList<BrickBondStrategy> Aparejos => BondStrategyRegistry.Estrategias;

        public double JointHorizontalCm
        {
            get => _jointHorizontalCm;
            set => SetProperty(ref _jointHorizontalCm, value);
        }

        public double JointVerticalCm
        {
            get => _jointVerticalCm;
            set => SetProperty(ref _jointVerticalCm, value);
        }

        public IReadOnlyList<BrickBond> Bonds => BondStrategyRegistry.ImplementedBonds;

        private BrickBond _selectedBond = BrickBond.Soga;
        public BrickBond SelectedBond
        {
            get => _selectedBond;
            set => SetProperty(ref _selectedBond, value);
        }

        public Array Alignments => Enum.GetValues(typeof(WallAlignment));
        private WallAlignment _selectedAlignment = WallAlignment.Centro;
        public WallAlignment SelectedAlignment
        {
            get => _selectedAlignment;
            set
            {
                // Drops the picked face offset so that a face chosen under one alignment is not
                // reused under another.
                if (SetProperty(ref _selectedAlignment, value))
                    _alignPerpM = null;
            }
        }

        public bool CanCreate => Axis != null && SelectedFamily != null;

        public bool Dentado
        {
            get => _dentado;
            set
            {
                if (SetProperty(ref _dentado, value))
                {
                    OnPropertyChanged(nameof(DentadoEnabled));
                    // A depth of 0 becomes 5 cm when toothing is turned on, so the depth is never
                    // left at zero.
                    if (value && _dentadoCm <= 0) DentadoCm = DefaultDentadoCm;
                }
            }
        }

        /// <summary>
        /// Mirrors Dentado under a separate name. The Dentado setter raises its change notice.
        /// </summary>
        public bool DentadoEnabled => Dentado;

        public double DentadoCm
        {
            get => _dentadoCm;
            set => SetProperty(ref _dentadoCm, value);
        }

        /// <summary>
        /// The bond only matters for course laying, or in wall mode, where BuildRequest forces the
        /// pattern to Hiladas.
        /// </summary>
        public bool BondEnabled => IsWallMode || SelectedPatron == PatronColocacion.Hiladas;

        public BrickWallRequest BuildRequest()
        {
            var f = SelectedFamily;
            // A picked top wins over CustomHeightM. For example, top 2.75 with BaseZ 0.15 gives
            // 2.60, and the result is clamped to at least 0.05.
            double customH = _topZ.HasValue && Axis != null
                ? Math.Max(0.05, _topZ.Value - Axis.BaseZ)
                : CustomHeightM;
            // With no family the brick falls back to 0.24 × 0.13 × 0.09 m, and with no axis to a
            // default WallAxis. Joints go from cm to m, so 1.5 becomes 0.015.
            return new BrickWallRequest
            {
                Axis = Axis ?? new WallAxis(),
                BrickLength = f?.LengthM ?? 0.24,
                BrickWidth = f?.WidthM ?? 0.13,
                BrickHeight = f?.HeightM ?? 0.09,
                JointHorizontal = JointHorizontalCm / 100.0,
                JointVertical = JointVerticalCm / 100.0,
                Bond = SelectedBond,
                Alignment = SelectedAlignment,
                AlignFacePerpM = _alignPerpM,
                ReachTop = _topZ.HasValue,
                CustomHeight = customH,
                EmbedInHostWall = IsWallMode,
                Dentado = Dentado,
                DentadoM = DentadoCm / 100.0,
                Patron = IsWallMode ? PatronColocacion.Hiladas : SelectedPatron,
            };
        }

        /// <summary>
        /// The request is built at call time, so it reflects the settings at that moment. A fresh
        /// Progress is passed when none is given, so the engine always gets one.
        /// </summary>
        public Task<BrickResult<BrickLayoutResult>> RunAsync(IProgress<EngineProgress>? progress = null,
            CancellationToken ct = default) =>
            _engine.BuildAsync(BuildRequest(), progress ?? new Progress<EngineProgress>(), ct);

        // ---------------- Ajuste de obra ----------------

        /// <summary>
        /// Aplica la memoria de la obra: todos los parámetros guardados.
        /// Familia: si ya está cargada, la selecciona.
        /// </summary>
        public void RestoreState(BrickSettings? p)
        {
            if (p == null) return;
            CustomHeightM = p.HeightM;
            JointHorizontalCm = p.JointHCm;
            JointVerticalCm = p.JointVCm;
            // A bond name that fails to parse, or that is not in the implemented list, is ignored
            // and the current bond stays.
            if (Enum.TryParse<BrickBond>(p.Bond, out var bond) && Bonds.Contains(bond))
                SelectedBond = bond;
            if (Enum.TryParse<WallAlignment>(p.Alignment, out var al))
                SelectedAlignment = al;
            // The depth is applied before the flag so that the Dentado setter sees the saved
            // depth. A saved depth of zero or less keeps the current one.
            if (p.DentadoCm > 0) DentadoCm = p.DentadoCm;
            Dentado = p.Dentado;
            if (Enum.TryParse<PatronColocacion>(p.Patron, out var patron))
                SelectedPatron = patron;
            // The family is matched by display text and only among families already loaded. If
            // nothing matches, the current selection stays.
            var fam = Families.FirstOrDefault(f => f.Display == p.LastFamilyDisplay);
            if (fam != null) SelectedFamily = fam;
        }

        /// <summary>Exporta el estado actual de la ventana a la memoria de la obra.</summary>
        public BrickSettings CaptureState()
        {
            // Enums are saved as names so that RestoreState can parse them back with
            // Enum.TryParse.
            return new BrickSettings
            {
                LastFamilyDisplay = SelectedFamily?.Display ?? string.Empty,
                HeightM = CustomHeightM,
                JointHCm = JointHorizontalCm,
                JointVCm = JointVerticalCm,
                Bond = SelectedBond.ToString(),
                Alignment = SelectedAlignment.ToString(),
                Dentado = Dentado,
                DentadoCm = DentadoCm,
                Patron = SelectedPatron.ToString(),
            };
        }

        /// <summary>Muestra oficial del combo «Patrón» de la ventana.</summary>
        public sealed class PatternOption
        {
            /// <summary>
            /// The label is looked up under a key formed from the pattern prefix plus the enum
            /// name.
            /// </summary>
            public PatternOption(PatronColocacion p)
            {
                Patron = p;
                Nombre = Lang.Get("SmartBrick_Patron_" + p.ToString());
            }

            public PatronColocacion Patron { get; }
            public string Nombre { get; }
        }

        public IReadOnlyList<PatternOption> Patrones => _patrones;
        private readonly IReadOnlyList<PatternOption> _patrones =
            PatronesLadrillo.Todos.Select(p => new PatternOption(p)).ToList();

        private PatronColocacion _selectedPatron = PatronColocacion.Hiladas;
        public PatronColocacion SelectedPatron
        {
            get => _selectedPatron;
            set
            {
                // The bond control's enabled state depends on the pattern.
                if (SetProperty(ref _selectedPatron, value))
                    OnPropertyChanged(nameof(BondEnabled));
            }
        }
    }
}
