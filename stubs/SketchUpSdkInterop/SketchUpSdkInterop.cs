// Stand-in for the SketchUp C SDK interop (see README, 'Stand-ins'): only what the add-ins call.
// The SDK's DLL is not here: IsAvailable is false, and every call answers with an error code
// (zero would mean success), so readers stop before any geometry.
using System;
using System.IO;

namespace MelmeBex.Services.Skp
{
    public static class SketchUpSdkInterop
    {
        /// <summary>SU_ERROR_NOT_IMPLEMENTED of the SDK's result codes.</summary>
        private const int NoDisponible = 12;

        public static string ExpectedDllPath =>
            Path.Combine(Path.GetDirectoryName(typeof(SketchUpSdkInterop).Assembly.Location) ?? string.Empty, "SketchUpAPI.dll");

        public static bool IsAvailable => false;

        public struct SUModelRef { public IntPtr ptr; }
        public struct SUEntitiesRef { public IntPtr ptr; }
        public struct SUFaceRef { public IntPtr ptr; }
        public struct SUGroupRef { public IntPtr ptr; }
        public struct SUComponentInstanceRef { public IntPtr ptr; }
        public struct SUComponentDefinitionRef { public IntPtr ptr; }
        public struct SUDrawingElementRef { public IntPtr ptr; }
        public struct SULayerRef { public IntPtr ptr; }
        public struct SUMaterialRef { public IntPtr ptr; }
        public struct SUTextureRef { public IntPtr ptr; }
        public struct SUStringRef { public IntPtr ptr; }
        public struct SUMeshHelperRef { public IntPtr ptr; }
        public struct SUPoint3D { public double x, y, z; }
        public struct SUColor { public byte red, green, blue, alpha; }

        public struct SUTransformation
        {
            public double m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;
        }

        public static void SUInitialize() { }
        public static void SUTerminate() { }
        public static string DescribirError(int codigo) => "SketchUp SDK error " + codigo;
        public static string ReadString(SUStringRef s) => string.Empty;

        public static int SUModelCreateFromFile(ref SUModelRef model, string path) => NoDisponible;
        public static int SUModelGetEntities(SUModelRef model, ref SUEntitiesRef entities) => NoDisponible;
        public static int SUModelRelease(ref SUModelRef model) => NoDisponible;
        public static int SUEntitiesGetNumFaces(SUEntitiesRef entities, ref ulong count) => NoDisponible;
        public static int SUEntitiesGetFaces(SUEntitiesRef entities, ulong len, SUFaceRef[] faces, ref ulong count) => NoDisponible;
        public static int SUEntitiesGetNumGroups(SUEntitiesRef entities, ref ulong count) => NoDisponible;
        public static int SUEntitiesGetGroups(SUEntitiesRef entities, ulong len, SUGroupRef[] groups, ref ulong count) => NoDisponible;
        public static int SUEntitiesGetNumInstances(SUEntitiesRef entities, ref ulong count) => NoDisponible;
        public static int SUEntitiesGetInstances(SUEntitiesRef entities, ulong len, SUComponentInstanceRef[] instances, ref ulong count) => NoDisponible;
        public static SUDrawingElementRef SUFaceToDrawingElement(SUFaceRef face) => default;
        public static SUDrawingElementRef SUGroupToDrawingElement(SUGroupRef group) => default;
        public static SUDrawingElementRef SUComponentInstanceToDrawingElement(SUComponentInstanceRef instance) => default;
        public static int SUGroupGetTransform(SUGroupRef group, ref SUTransformation transform) => NoDisponible;
        public static int SUGroupGetEntities(SUGroupRef group, ref SUEntitiesRef entities) => NoDisponible;
        public static int SUComponentInstanceGetTransform(SUComponentInstanceRef instance, ref SUTransformation transform) => NoDisponible;
        public static int SUComponentInstanceGetDefinition(SUComponentInstanceRef instance, ref SUComponentDefinitionRef definition) => NoDisponible;
        public static int SUComponentDefinitionGetEntities(SUComponentDefinitionRef definition, ref SUEntitiesRef entities) => NoDisponible;
        public static int SUMeshHelperCreate(ref SUMeshHelperRef helper, SUFaceRef face) => NoDisponible;
        public static int SUMeshHelperGetNumVertices(SUMeshHelperRef helper, ref ulong count) => NoDisponible;
        public static int SUMeshHelperGetVertices(SUMeshHelperRef helper, ulong len, SUPoint3D[] vertices, ref ulong count) => NoDisponible;
        public static int SUMeshHelperGetNumTriangles(SUMeshHelperRef helper, ref ulong count) => NoDisponible;
        public static int SUMeshHelperGetVertexIndices(SUMeshHelperRef helper, ulong len, ulong[] indices, ref ulong count) => NoDisponible;
        public static int SUMeshHelperRelease(ref SUMeshHelperRef helper) => NoDisponible;
        public static int SUDrawingElementGetHidden(SUDrawingElementRef element, ref bool hidden) => NoDisponible;
        public static int SUDrawingElementGetLayer(SUDrawingElementRef element, ref SULayerRef layer) => NoDisponible;
        public static int SUDrawingElementGetMaterial(SUDrawingElementRef element, ref SUMaterialRef material) => NoDisponible;
        public static int SULayerGetVisibility(SULayerRef layer, ref bool visible) => NoDisponible;
        public static int SUFaceGetFrontMaterial(SUFaceRef face, ref SUMaterialRef material) => NoDisponible;
        public static int SUFaceGetBackMaterial(SUFaceRef face, ref SUMaterialRef material) => NoDisponible;
        public static int SUMaterialGetColor(SUMaterialRef material, ref SUColor color) => NoDisponible;
        public static int SUMaterialGetOpacity(SUMaterialRef material, ref double alpha) => NoDisponible;
        public static int SUMaterialGetType(SUMaterialRef material, ref int type) => NoDisponible;
        public static int SUMaterialGetTexture(SUMaterialRef material, ref SUTextureRef texture) => NoDisponible;
        public static int SUMaterialGetName(SUMaterialRef material, ref SUStringRef name) => NoDisponible;
        public static int SUTextureGetDimensions(SUTextureRef texture, ref ulong width, ref ulong height, ref double sScale, ref double tScale) => NoDisponible;
        public static int SUTextureWriteToFile(SUTextureRef texture, string filePath) => NoDisponible;
        public static int SUTextureGetFileName(SUTextureRef texture, ref SUStringRef name) => NoDisponible;
        public static int SUStringCreate(ref SUStringRef s) => NoDisponible;
        public static int SUStringRelease(ref SUStringRef s) => NoDisponible;
    }
}
