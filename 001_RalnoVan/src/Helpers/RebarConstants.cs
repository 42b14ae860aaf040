/*
 * Shared constants for reinforcing-steel work: unit conversions, material defaults, tolerances and
 * default detailing values. Names ending in Ft are lengths in Revit's internal feet.
 */
namespace RalnoVan.Helpers
{
    public static class RebarConstants
    {
        /// <summary>
        /// Millimetre inputs are multiplied by this to reach feet; for example, the 30 mm default
        /// cover gives 30 / 304.8 ≈ 0.0984 ft.
        /// </summary>
        public const double MmToFt = 1.0 / 304.8;
        public const double FtToMm = 304.8;
        public const double FtToM = 0.3048;
        /// <summary>
        /// Equal to 1 / 0.3048, the inverse of FtToM; for example, the 12 m stock length becomes
        /// about 39.37 ft.
        /// </summary>
        public const double MToFt = 3.280839895013123;
        public const double SteelDensityKgM3 = 7850.0;
        public const double StockLengthM = 12.0;
        public const int LapMultiplier = 40;
        public const double DefaultFcMPa = 21.0;
        public const double DefaultFyMPa = 420.0;

        public const double LapConfinementRatio = 2.5;
        public const int HookDevelopmentMultiplier = 12;
        public const double CrankSlopeRatio = 6.0;
        public const double MinElementHeightFt = 0.1;
        public const double ZToleranceFt = 0.003;
        public const double BBoxToleranceFt = 0.01;
        public const double CoordMergeTolFt = 0.005;
        public const double MinStirrupSpacingM = 0.05;
        public const double StirrupDedupTolFt = 0.01;
        public const double Epsilon = 1e-9;
        public const double MinSolidVolume = 1e-9;
        /// <summary>
        /// Equal to 0.3048 cubed, turning cubic feet into cubic metres. With SteelDensityKgM3, 1
        /// ft³ of steel weighs about 0.0283 × 7850 ≈ 222 kg.
        /// </summary>
        public const double CubicFtToM3 = 0.0283168;
        public const double StackXyTolFt = 0.33;
        public const double BeamSearchXyTolFt = 0.5;

        public const double AutoTrimSearchRangeFt = 3.0;
        public const double BeamSearchZMaxMarginFt = 2.0;
        public const double BeamSearchZMinMarginFt = 0.3;

        public const int CircularStirrupSegments = 24;
        public const double SlantedColumnThreshold = 0.999;
        public const double TopBeamApproachZRangeFt = 3.0;

        public const string WireTieFamilyName = "EvvilinWireTie";

        public const double DefaultCoverMm = 30.0;
        public const double DefaultFoundationCoverMm = 50.0;

        public const string DefaultStirrupSpacing = "4@0.05, 3@0.10, 2@0.15, R@0.20";

        public const string DefaultFootingStirrupSpacing = "4@0.05, 3@0.10, R@0.20";

        public const string DefaultMainBarShape = "00";
        public const string DefaultStirrupShape = "T1";
        public const string DefaultSpiralShape = "T3";

        public const int DefaultRectColumnBars = 4;
        public const int DefaultRoundColumnBars = 8;
        public const int DefaultLColumnBars = 10;
        public const int DefaultTColumnBars = 12;
    }
}
