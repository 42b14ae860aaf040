/*
 * Describes a ceiling element and the face it is matched by. CaraTexto turns the FaceSide value
 * into a localized label by passing a string table entry to Lang.Get.
 */
using Autodesk.Revit.DB;
using App.Text;
using SelreTix.Localization;

namespace Electrical.Catalog
{
    // Elemento y la cara por la que se enfrenta, con su texto para la UI.
    public sealed class CeilingFaceInfo
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Nombre { get; set; } = "";
        public string Categoria { get; set; } = "";
        public FaceSide Cara { get; set; }

        public string CaraTexto
        {
            get
            {
                switch (Cara)
                {
                    case FaceSide.Frente:
                        return Lang.Get(StringTable.CachedString540());
                    case FaceSide.Lado:
                        return Lang.Get(StringTable.CachedString541());
                    // Any FaceSide other than Frente or Lado falls through to this third label.
                    default:
                        return Lang.Get(StringTable.CachedString542());
                }
            }
        }
    }
}
