/*
 * Defines Revit pick filters that decide what the user may click during a selection prompt. Revit
 * calls AllowElement for each candidate element and AllowReference for each sub-element reference.
 * The first four filters admit elements by type and refuse every reference, so they only serve
 * element picks. BeamColumnFaceSelectionFilter serves face picks instead: AllowElement narrows
 * candidates to beams, columns and walls, and AllowReference reads geometry through the document
 * given to its constructor and admits only surfaces whose normal points mostly upward.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI.Selection;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Filtro de selección que solo permite seleccionar muros
    /// </summary>
    public class WallSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Permite seleccionar solo muros
        /// </summary>
        public bool AllowElement(Element element)
        {
            return element is Wall;
        }

        /// <summary>
        /// No se usa para selección de elementos
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position)
        {
            // Returning false means a pick that asks for faces, edges or points finds nothing
            // through this filter.
            return false;
        }
    }

    /// <summary>
    /// Filtro de selección que solo permite seleccionar espacios (Rooms o Spatial Elements)
    /// </summary>
    public class RoomSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Permite seleccionar solo espacios (Rooms o SpatialElements)
        /// </summary>
        public bool AllowElement(Element element)
        {
            // Room derives from SpatialElement, so the second test alone already admits rooms, and
            // it also admits other spatial elements such as areas and spaces.
            return element is Room || element is SpatialElement;
        }

        /// <summary>
        /// No se usa para selección de elementos
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position)
        {
            return false;
        }
    }

    /// <summary>
    /// Filtro de selección que solo permite seleccionar líneas de modelo
    /// </summary>
    public class ModelLineSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Permite seleccionar solo líneas de modelo (ModelLine o ModelCurve)
        /// </summary>
        public bool AllowElement(Element element)
        {
            // ModelLine derives from ModelCurve, so this admits every model curve, including arcs
            // and splines, not only straight lines.
            return element is ModelLine || element is ModelCurve;
        }

        /// <summary>
        /// No se usa para selección de elementos
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position)
        {
            return false;
        }
    }

    /// <summary>
    /// Filtro de selección que solo permite seleccionar losas (Floors)
    /// </summary>
    public class FloorSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Permite seleccionar solo losas
        /// </summary>
        public bool AllowElement(Element element)
        {
            return element is Floor;
        }

        /// <summary>
        /// No se usa para selección de elementos
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position)
        {
            return false;
        }
    }

    /// <summary>
    /// Filtro de selección que permite seleccionar caras de vigas (Structural Framing), columnas (estructurales y arquitectónicas) y muros (Walls)
    /// </summary>
    public class BeamColumnFaceSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Used only by AllowReference to resolve the picked element, so it must be the document
        /// the pick runs in.
        /// </summary>
        private Document doc;
        /// <summary>
        /// Compared against the Z of the face normal; for a unit normal, 0.3 admits faces whose
        /// normal is within about 72.5 degrees of straight up.
        /// </summary>
        private const double MIN_UPWARD_COMPONENT = 0.3; // Componente vertical mínima para considerar cara superior

        public BeamColumnFaceSelectionFilter(Document doc)
        {
            this.doc = doc;
        }

        /// <summary>
        /// Permite seleccionar elementos: vigas, columnas estructurales, columnas arquitectónicas o muros
        /// </summary>
        public bool AllowElement(Element element)
        {
            // Categories are compared by the numeric id of the built-in category. An element with
            // no category gets null from Category?, which never equals an id, so only the Wall
            // test can admit it.
            if (element == null)
                return false;

            // Permitir vigas estructurales
            if (element.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralFraming)
                return true;

            // Permitir columnas estructurales
            if (element.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralColumns)
                return true;

            // Permitir columnas arquitectónicas
            if (element.Category?.Id.Value == (long)BuiltInCategory.OST_Columns)
                return true;

            // Permitir muros
            if (element is Wall)
                return true;

            return false;
        }

        /// <summary>
        /// Permite seleccionar solo caras superiores de los elementos permitidos
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position)
        {
            // Edges, points and whole-element references are refused before any geometry lookup.
            if (reference.ElementReferenceType != ElementReferenceType.REFERENCE_TYPE_SURFACE)
            {
                return false;
            }

            try
            {
                Element element = doc.GetElement(reference.ElementId);
                if (element == null)
                    return false;

                // Obtener el objeto geométrico de la referencia
                GeometryObject geoObject = element.GetGeometryObjectFromReference(reference);
                if (geoObject == null)
                    return false;

                // Intentar obtener el normal usando FaceNormal (para PlanarFace)
                XYZ normal = null;
                // Planar faces carry one constant normal. Any other face is sampled at the centre
                // of its UV bounding box; for example, U from 0 to 2 and V from 0 to 4 gives UV
                // (1, 2).
                PlanarFace planarFace = geoObject as PlanarFace;
                if (planarFace != null)
                {
                    normal = planarFace.FaceNormal;
                }
                else
                {
                    // Si no es PlanarFace, usar ComputeNormal con parámetros UV del bounding box
                    Face face = geoObject as Face;
                    if (face != null)
                    {
                        try
                        {
                            BoundingBoxUV bbox = face.GetBoundingBox();
                            UV uv = new UV(
                                (bbox.Min.U + bbox.Max.U) / 2.0,
                                (bbox.Min.V + bbox.Max.V) / 2.0);
                            normal = face.ComputeNormal(uv);
                        }
                        catch
                        {
                            return false;
                        }
                    }
                }

                // Geometry that is not a face, such as an edge, leaves normal null and is refused.
                if (normal == null)
                    return false;

                // Verificar que la cara sea superior
                bool isUpFacing = normal.Z > MIN_UPWARD_COMPONENT;

                // The comparison is strict: a normal of (0, 0, 1) passes, a 45-degree slope gives
                // about 0.71 and passes, a vertical wall side gives 0 and fails, and exactly 0.3
                // fails.
                return isUpFacing;
            }
            catch (System.Exception)
            {
                // Any other failure during the lookup refuses the reference rather than letting
                // the exception leave the filter.
                return false;
            }
        }
    }
}
