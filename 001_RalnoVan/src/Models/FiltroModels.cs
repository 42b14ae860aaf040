/*
 * Three internal enums for the filter models, usable only inside this assembly. OperadorFiltro has
 * ten members, and SiExisteFiltro and FiltroTipo have two each.
 */
using Autodesk.Revit.DB;
using RalnoVan.Helpers;
using RalnoVan.Services;
using RalnoVan.Services.IngEstruc;
using RalnoVan.Localization;

#nullable enable
namespace RalnoVan.Models
{
    internal enum OperadorFiltro
    {
        Igual,
        Distinto,
        Contiene,
        NoContiene,
        EmpiezaCon,
        TerminaCon,
        Mayor,
        MayorIgual,
        Menor,
        MenorIgual,
    }

    internal enum SiExisteFiltro
    {
        Omitir,
        ActualizarReglas,
    }

    internal enum FiltroTipo
    {
        Reglas,
        Seleccion,
    }
}
