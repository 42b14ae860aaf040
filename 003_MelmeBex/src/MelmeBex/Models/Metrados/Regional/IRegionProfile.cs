using System.Globalization;

namespace MelmeBex.Models.Metrados.Regional
{
    /// <summary>
    /// Locale channels provided by a regional profile: the country's culture (number and date
    /// formatting), its currency, its unit system, and the reinforcing steel schedule in use.
    /// </summary>
    public interface IRegionProfile
    {
        /// <summary>Profile key (e.g. "PE").</summary>
        string CountryCode { get; }

        /// <summary>Human-readable region name shown in the UI.</summary>
        string DisplayName { get; }

        /// <summary>Culture used wherever quantities, costs or reports are formatted.</summary>
        CultureInfo Culture { get; }

        /// <summary>Currency reported for costing.</summary>
        CurrencyInfo Currency { get; }

        /// <summary>Unit system (SI or imperial).</summary>
        IUnitSystemProfile Units { get; }

        /// <summary>Concrete standard: unit and canonical grades.</summary>
        IConcreteStandard Concrete { get; }

        /// <summary>Reinforcing steel schedule: designations, weights and norm.</summary>
        IRebarSchedule Rebar { get; }

        /// <summary>Masonry catalog: named units, layout factors and mortar consumption.</summary>
        IMasonryCatalog Masonry { get; }

        /// <summary>Waste factors per category (fraction, e.g. 0.05).</summary>
        IWasteFactors Waste { get; }

        /// <summary>Partida (cost-code) catalog per discipline/element kind.</summary>
        ICostCodeMapper CostCodes { get; }

        /// <summary>Finishes catalog: paint coverage per material.</summary>
        IFinishesCatalog Finishes { get; }

        /// <summary>Sales-tax / IGV standard of the region.</summary>
        ITaxStandard Tax { get; }
    }
}
