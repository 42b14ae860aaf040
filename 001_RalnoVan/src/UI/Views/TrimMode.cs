/*
 * Where BeamTrimWindow cuts the beams' stirrups at the columns: at the column face or at its axis.
 */
namespace RalnoVan.UI.Views
{
    public enum TrimMode
    {
        CaraColumna,
        EjeColumna
    }
}
