/*
 * Holds default numeric settings for structural elements, each a read-write property over a field
 * whose initializer gives the starting value. Units are carried in the names: the dilation is in
 * inches, while wall length, column width and beam height are in feet, so callers mixing them must
 * convert.
 */
namespace ViewTemplateDefaults
{
    public class StructuralSettings
    {
        /// <summary>
        /// Starts at 1.0 inch. There is no range check, so zero or negative values are stored as
        /// given.
        /// </summary>
        public double DilationInches
        {
            get
            {
                return this.dilationInches;
            }
            set
            {
                this.dilationInches = value;
            }
        }

        /// <summary>
        /// Starts at 0.5 feet. Like the others, the setter accepts any double.
        /// </summary>
        public double MinWallLengthFeet
        {
            get
            {
                return this.minWallLengthFeet;
            }
            set
            {
                this.minWallLengthFeet = value;
            }
        }

        /// <summary>
        /// Starts at 1.0 foot.
        /// </summary>
        public double DefaultColumnWidthFeet
        {
            get
            {
                return this.defaultColumnWidthFeet;
            }
            set
            {
                this.defaultColumnWidthFeet = value;
            }
        }

        /// <summary>
        /// Starts at 1.0 foot, the same as the default column width.
        /// </summary>
        public double DefaultBeamHeightFeet
        {
            get
            {
                return this.defaultBeamHeightFeet;
            }
            set
            {
                this.defaultBeamHeightFeet = value;
            }
        }

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private double dilationInches = 1.0;
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private double minWallLengthFeet = 0.5;
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private double defaultColumnWidthFeet = 1.0;
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private double defaultBeamHeightFeet = 1.0;
    }

}
