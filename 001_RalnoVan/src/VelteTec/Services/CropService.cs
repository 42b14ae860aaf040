/*
 * Static helpers for cropping: Admite picks non-template views of seven graphic types,
 * TieneCajaDeReferencia checks whether a view references another element, EscalaDe reads a usable
 * scale, and Vertices lists a box's corners in model coordinates.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.VelteTec.Logging;
using RalnoVan.VelteTec.Interfaces;

namespace RalnoVan.VelteTec.Services
{
    public partial class CropService : ICropService
    {
        readonly ILogger _logger = Logger.Instance;

        /// <summary>
        /// Fixed set of non-model helper categories, such as cameras, section boxes, viewers and
        /// base points.
        /// </summary>
        static readonly BuiltInCategory[] Ignoradas = {
            BuiltInCategory.OST_Cameras,
            BuiltInCategory.OST_SectionBox,
            BuiltInCategory.OST_VolumeOfInterest,
            BuiltInCategory.OST_ProjectBasePoint,
            BuiltInCategory.OST_SharedBasePoint,
            BuiltInCategory.OST_Viewers,
            BuiltInCategory.OST_IOSSketchGrid
        };

        static bool Admite(View view)
        {
            if (view.IsTemplate) return false;
            switch (view.ViewType)
            {
                case ViewType.FloorPlan:       // planta de suelo
                case ViewType.CeilingPlan:     // planta de techo
                case ViewType.Elevation:       // alzado
                case ViewType.EngineeringPlan: // planta estructural
                case ViewType.AreaPlan:        // planta de áreas
                case ViewType.Section:         // corte
                case ViewType.Detail:          // detalle
                    return true;
            }
            return false;
        }

        static bool TieneCajaDeReferencia(View view)
        {
            try
            {
                // True only when the parameter exists and holds a valid element id; any exception
                // reads as false.
                Parameter p = view.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP);
                ElementId id = p?.AsElementId();
                return id != null && id != ElementId.InvalidElementId;
            }
            catch { return false; }
        }

        static int EscalaDe(View view)
        {
            // Falls back to 100 when the scale is zero, negative or cannot be read.
            try { return view.Scale > 0 ? view.Scale : 100; }
            catch { return 100; }
        }

        static IEnumerable<XYZ> Vertices(BoundingBoxXYZ caja)
        {
            Transform tr = caja.Transform ?? Transform.Identity;
            XYZ min = caja.Min, max = caja.Max;
            // Bits 0, 1 and 2 of i choose min or max for X, Y and Z, so i = 5 gives (max.X, min.Y,
            // max.Z); each corner then goes through the box transform, identity when it is null.
            for (int i = 0; i < 8; i++)
            {
                yield return tr.OfPoint(new XYZ(
                    (i & 1) == 0 ? min.X : max.X,
                    (i & 2) == 0 ? min.Y : max.Y,
                    (i & 4) == 0 ? min.Z : max.Z));
            }
        }
    }
}
