/*
 * AvisoNivel has three members valued 0, 1 and 2 in declaration order, so Error has the largest
 * value.
 */
using RalnoVan.Helpers;

#nullable enable
namespace RalnoVan.Models
{
    public enum AvisoNivel
    {

        Info,

        Advertencia,

        Error
    }
}
