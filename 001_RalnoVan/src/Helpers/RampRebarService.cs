/*
 * Ramp reinforcement: a ramp is reinforced like a straight stair flight (RampRebarConfig), so the
 * pairs go through the stair generator, AceroECuantias.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RalnoVan.Models;

namespace RalnoVan.Helpers
{
    /// <summary>Arma cada rampa como una losa inclinada, sobre su anfitrión.</summary>
    public sealed class RampRebarService
    {
        private readonly Document _doc;

        public RampRebarService(Document doc) => _doc = doc;

        public ResultadoRampRebar GenerarEnPares(IList<(Element tramo, Element anfitrion)> pares, RampRebarConfig config)
            => new AceroECuantias(_doc).Generar<ResultadoRampRebar>(pares, config);
    }
}
