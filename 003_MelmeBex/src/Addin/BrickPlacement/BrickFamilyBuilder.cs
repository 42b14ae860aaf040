/*
 * Dresses a material: its shading colour and class, and the first appearance of the given names
 * that the host's appearance library holds (reused when the document already has it).
 */
using System;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace Addin.BrickPlacement
{
    public static partial class BrickFamilyBuilder
    {
        public static void ApplyColorAndAppearance(Application app, Document doc, Material material,
            int r, int g, int b, string materialClass, string[] appearanceNames, double transparency)
        {
            if (material == null) return;
            material.Color = new Color((byte)r, (byte)g, (byte)b);
            material.MaterialClass = materialClass;
            material.Transparency = (int)Math.Round(transparency);
            var library = app?.GetAssets(AssetType.Appearance);
            if (library == null) return;
            foreach (var name in appearanceNames ?? Array.Empty<string>())
            {
                var asset = library.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
                if (asset == null) continue;
                var element = AppearanceAssetElement.GetAppearanceAssetElementByName(doc, name)
                    ?? AppearanceAssetElement.Create(doc, name, asset);
                material.AppearanceAssetId = element.Id;
                return;
            }
        }
    }
}
