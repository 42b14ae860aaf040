/*
 * Wraps one region profile so screens read unit labels, conversions, currency and cost codes from
 * a single object without formatting them by hand. Every member reads the injected profile at call
 * time and keeps no state of its own. Cost-code lookups go either straight to the profile's
 * catalog or through an element-name mapping, and the division lookup builds on that mapping.
 */
using App.Resources;
using MelmeBex.Models.Metrados.Regional;

namespace Excavation
{
    /// <summary>
    /// Fachada sobre IRegionProfile.
    /// Cada propiedad delega al profile inyectado en lugar de hardcodear
    /// "m3"/"PEN"/"03.19.12.". Codigo UI/VM NO debe llamar a Format manual
    /// nunca mas — usa estos wrappers normalizados.
    /// </summary>
    internal sealed class RegionProfileAdapter
    {
        /// <summary>
        /// Captured once in the constructor, so using a different region needs a new adapter.
        /// </summary>
        private readonly IRegionProfile _p;
        public RegionProfileAdapter(IRegionProfile p) => _p = p;

        public string VolumeLabel { get => _p.Units.VolumeLabel; }
        public string AreaLabel { get => _p.Units.AreaLabel; }
        public string LengthLabel { get => _p.Units.LengthLabel; }
        public string MassLabel { get => _p.Units.MassLabel; }

        /// <summary>
        /// Each conversion hands the value unchanged to the profile's unit converter. Results
        /// follow the profile's unit system.
        /// </summary>
        public double ConvertVolume(double value) => _p.Units.VolumeFromM3(value);
        public double ConvertArea(double value) => _p.Units.AreaFromM2(value);
        public double ConvertLength(double value) => _p.Units.LengthFromM(value);
        public double ConvertMass(double value) => _p.Units.MassFromKg(value);

        public string DimLabel { get => _p.Units.System == UnitSystem.Imperial ? StringTable.GetString1450() : StringTable.GetString1449(); }
        public string ThicknessLabel { get => _p.Units.System == UnitSystem.Imperial ? StringTable.GetString1452() : StringTable.GetString1451(); }
        /// <summary>
        /// In imperial mode centimetres become inches, so 25.4 gives 10. Otherwise the value passes
        /// through unchanged.
        /// </summary>
        public double ConvertThickness(double value) =>
            _p.Units.System == UnitSystem.Imperial ? value / 2.54 : value; // cm

        public string CurrencyCode { get => _p.Currency.Code; }
        public string CurrencySymbol { get => _p.Currency.Symbol; }
        public string CodeSystem { get => _p.CostCodes.System; }

        /// <summary>Convenience: devuelve el codigo del catalogo por ElementKind.</summary>
        public string ConcreteCode(ElementKind kind) => _p.CostCodes.Concreto(kind);
        public string FormworkCode(ElementKind kind) => _p.CostCodes.Encofrado(kind);
        public string SteelCode(ElementKind kind) => _p.CostCodes.Acero(kind);

        /// <summary>Convenience: codigo por disciplina+elemento (multi-disciplina).</summary>
        public string MappedCode(Discipline discipline, ElementKind kind)
        {
            // Map is keyed by the element's name from ElementKindNames, not by the enum itself.
            return _p.CostCodes.Map(discipline, ElementKindNames.ToNombre(kind));
        }

        /// <summary>Division APU/partida del catalogo (prefijo del codigo).</summary>
        public string MappedDivision(Discipline discipline, ElementKind kind)
        {
            // When a catalog resolver is available, its Division is used. A null resolution falls
            // back to a fixed StringTable string.
            if (_p.CostCodes is ICostCodeCatalog cc) return cc.Resolve(discipline, kind)?.Division ?? StringTable.DecodedString195();
            // fallback: parsear la part del codigo (todo antes del ultimo punto)
            var code = _p.CostCodes.Map(discipline, ElementKindNames.ToNombre(kind));
            int i = code.LastIndexOf('.');
            return i > 0 ? code.Substring(0, i) : code;
        }
    }
}
