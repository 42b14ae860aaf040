using MelmeBex.Models.Cuantificacion;
using MelmeBex.Models.Metrados;
using MelmeBex.Models.Metrados.Regional;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Quantities
{
    // The rules the take-offs rest on: regional norms, waste, unit conversions and rounding.
    public class QuantityRuleTests
    {
        [Fact]
        public void RegionalProfilesResolveByCountryWithPeruAsFallback()
        {
            var peru = RegionProfileRegistry.GetForCountry("PE");
            Assert.Equal("PE", peru.CountryCode);
            Assert.Equal(18.0, peru.Tax.DefaultRatePct, 6);
            Assert.Equal("US", RegionProfileRegistry.GetForCountry(" us").CountryCode);
            Assert.Equal(0.0, RegionProfileRegistry.GetForCountry("US").Tax.DefaultRatePct, 6);
            Assert.Same(peru, RegionProfileRegistry.GetForCountry(""));
            // An unmapped country keeps its own code over Peru's norms.
            var jp = RegionProfileRegistry.GetForCountry("JP");
            Assert.Equal("JP", jp.CountryCode);
            Assert.Same(peru.Rebar, jp.Rebar);
        }

        [Fact]
        public void BarWeightComesFromTheNormOrFromTheSteelDensity()
        {
            var norma = RegionProfileRegistry.GetForCountry("PE").Rebar;
            Assert.Equal(0.994, BarraNominal.PesoPorMetro(12.6, norma, out bool deNorma), 6);   // within 0.3 mm of 1/2"
            Assert.True(deNorma);
            // A 14 mm bar is not in the schedule: π·0.007²·7850 kg/m.
            double w = BarraNominal.PesoPorMetro(14.0, norma, out deNorma);
            Assert.False(deNorma);
            Assert.Equal(System.Math.PI * 0.007 * 0.007 * 7850, w, 6);
        }

        [Fact]
        public void SectionWeightIsNotTakenFromAShorterSectionName()
        {
            Assert.Equal(22.4, ProfileWeightTable.Resolve("IPE 200 S275", null).Value, 6);
            // A W12x190 is not in the table: the W12x19 key inside its name must not give 28.3 kg/m.
            Assert.Null(ProfileWeightTable.Resolve("W12X190", null));
        }

        [Theory]
        [InlineData(true, 5.0, 0.05, 0.05)]     // a percentage is read as such
        [InlineData(true, 0.07, 0.05, 0.07)]    // a fraction stays a fraction
        [InlineData(true, -1.0, 0.05, 0.05)]    // a negative override falls back to the profile
        [InlineData(false, 10.0, 0.05, 0.05)]   // the override counts only when waste is switched on
        public void WasteOverrideRules(bool on, double overridePct, double profileDefault, double expected)
        {
            Assert.Equal(expected, WasteResolver.EffectiveWaste(on, overridePct, profileDefault), 9);
        }

        [Fact]
        public void MetricValuesConvertToImperialByTheItemsUnit()
        {
            var previous = UnidadesPais.EsImperial;
            try
            {
                Assert.Equal(2.5, UnidadesPais.Metrado(2.5, "m"), 9);
                UnidadesPais.EsImperial = () => true;
                Assert.Equal(2.5 / 0.3048, UnidadesPais.Metrado(2.5, "m"), 4);
                Assert.Equal(3.0, UnidadesPais.Metrado(3.0, "und"), 9);      // counts are never scaled
                Assert.Equal(UnidadesPais.Simbolo(MagnitudTipo.Volumen), UnidadesPais.Unidad("m3"));
            }
            finally { UnidadesPais.EsImperial = previous; }
        }

        [Fact]
        public void UnitTextClassifiesTheMagnitude()
        {
            Assert.Equal(MagnitudTipo.Volumen, UnidadesMetrado.MagnitudDe("m3"));
            Assert.Equal(MagnitudTipo.Area, UnidadesMetrado.MagnitudDe("m2"));
            Assert.Equal(MagnitudTipo.Longitud, UnidadesMetrado.MagnitudDe("ml"));
            Assert.Equal(MagnitudTipo.Masa, UnidadesMetrado.MagnitudDe("KG"));
            Assert.Null(UnidadesMetrado.MagnitudDe("glb"));
        }

        [Fact]
        public void CpvcPipeMaterialIsLabelledCpvc()
        {
            var tuberia = new PartidaInfo { Codigo = "04.01.01", Descripcion = "TUBERIA DE AGUA FRIA", Unidad = "ml" };
            Assert.Equal("TUBERIA DE AGUA FRIA — CPVC", PartidaResolver.RefinarPorMaterial(tuberia, "Tubería CPVC 3/4\"").Descripcion);
        }

        [Fact]
        public void StainlessSteelMaterialIsLabelledStainless()
        {
            var baranda = new PartidaInfo { Codigo = "05.03.01", Descripcion = "BARANDA", Unidad = "ml" };
            Assert.Equal("BARANDA — ACERO INOXIDABLE", PartidaResolver.RefinarPorMaterial(baranda, "Metal - Stainless Steel").Descripcion);
        }

        [Fact]
        public void PolishedPorcelainFinishIsPorcelain()
        {
            Assert.Equal(ClaseMaterial.Porcelanato, ClasificadorMaterial.Clasificar("Ceramic", "Porcelanato pulido 60x60"));
        }
    }
}
