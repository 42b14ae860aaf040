/*
 * The interop layer over the SketchUp C API (SketchUpAPI.dll, 64-bit, cdecl) that SkpReaderService
 * reads .skp files with. The DLL is expected beside the add-in; IsAvailable loads it from there
 * once, so the later calls by name resolve to that module. Every function returns an SUResult,
 * zero meaning success; references are opaque pointers, size_t is 64-bit and strings are UTF-8.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace MelmeBex.Services.Skp
{
    /// <summary>
    /// Every SDK binding below resolves SketchUpAPI.dll by name; check IsAvailable first. Once
    /// LoadLibraryEx has loaded the module from ExpectedDllPath, Windows hands that already-loaded
    /// module to the later name-based DllImport lookups instead of searching the default paths and
    /// throwing DllNotFoundException.
    /// </summary>
    public static class SketchUpSdkInterop
    {
        private const string Dll = "SketchUpAPI.dll";

        /// <summary>
        /// When the assembly location has no directory, the empty string makes Path.Combine return
        /// just "SketchUpAPI.dll", a path relative to the current directory.
        /// </summary>
        public static string ExpectedDllPath =>
            Path.Combine(Path.GetDirectoryName(typeof(SketchUpSdkInterop).Assembly.Location) ?? string.Empty, Dll);

        /// <summary>
        /// Lazy runs the probe once per process and caches the result, false included, so a DLL
        /// copied in after the first check stays unseen until the host restarts.
        /// </summary>
        private static readonly Lazy<bool> Cargada = new Lazy<bool>(() =>
        {
            // File.Exists short-circuits a missing DLL to false without a load attempt;
            // LoadLibraryEx returns zero on failure rather than throwing.
            try { return File.Exists(ExpectedDllPath) && LoadLibraryEx(ExpectedDllPath, IntPtr.Zero, LoadWithAlteredSearchPath) != IntPtr.Zero; }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { return false; }
        });

        /// <summary>True when SketchUpAPI.dll loads from ExpectedDllPath (its own folder serves its dependencies).</summary>
        public static bool IsAvailable => Cargada.Value;

        /// <summary>
        /// The LOAD_WITH_ALTERED_SEARCH_PATH flag makes the loader look for the DLL's own
        /// dependencies in its folder instead of the host executable's folder.
        /// </summary>
        private const uint LoadWithAlteredSearchPath = 0x00000008;

        /// <summary>
        /// This kernel32 binding is used only by the Cargada probe.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);

        /// <summary>The SDK's SUResult names, by value.</summary>
        private static readonly string[] Errores =
        {
            "SU_ERROR_NONE", "SU_ERROR_NULL_POINTER_INPUT", "SU_ERROR_INVALID_INPUT", "SU_ERROR_NULL_POINTER_OUTPUT",
            "SU_ERROR_INVALID_OUTPUT", "SU_ERROR_OVERWRITE_VALID", "SU_ERROR_GENERIC", "SU_ERROR_SERIALIZATION",
            "SU_ERROR_OUT_OF_RANGE", "SU_ERROR_NO_DATA", "SU_ERROR_INSUFFICIENT_SIZE", "SU_ERROR_UNKNOWN_EXCEPTION",
            "SU_ERROR_MODEL_INVALID", "SU_ERROR_MODEL_VERSION", "SU_ERROR_LAYER_LOCKED", "SU_ERROR_DUPLICATE",
            "SU_ERROR_PARTIAL_SUCCESS", "SU_ERROR_UNSUPPORTED", "SU_ERROR_INVALID_ARGUMENT", "SU_ERROR_ENTITY_LOCKED",
            "SU_ERROR_INVALID_OPERATION",
        };

        /// <summary>
        /// The SUResult value indexes Errores directly: 2 gives "SketchUp SDK:
        /// SU_ERROR_INVALID_INPUT (2)". A value past the table, such as 99, or a negative one falls
        /// back to "SketchUp SDK: SUResult (99)".
        /// </summary>
        public static string DescribirError(int codigo) =>
            "SketchUp SDK: " + (codigo >= 0 && codigo < Errores.Length ? Errores[codigo] : "SUResult") + " (" + codigo + ")";

        /// <summary>The text of an SUStringRef (UTF-8), releasing the string; empty when it can't be read.</summary>
        public static string ReadString(SUStringRef s)
        {
            // The string is released in finally whether reading succeeds or fails, so the caller
            // must not release or reuse that SUStringRef afterwards.
            try
            {
                ulong largo = 0;
                // The reported length counts UTF-8 bytes without the terminating zero.
                if (SUStringGetUTF8Length(s, ref largo) != 0) return string.Empty;
                // One extra byte leaves room for the terminator the SDK writes. For a five-byte
                // name the buffer is six bytes and six are offered.
                var bytes = new byte[largo + 1];
                ulong copiados = 0;
                if (SUStringGetUTF8(s, largo + 1, bytes, ref copiados) != 0) return string.Empty;
                // The copied count may include the terminator, so the smaller of copied and length
                // trims it. With largo 5 and copiados 6, five bytes are decoded.
                return Encoding.UTF8.GetString(bytes, 0, (int)Math.Min(copiados, largo));
            }
            finally { SUStringRelease(ref s); }
        }

        /// <summary>
        /// Each reference struct wraps a single pointer, so it marshals by value exactly as the
        /// SDK's opaque handle does.
        /// </summary>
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
        /// <summary>
        /// The field order red, green, blue, alpha matches the SDK's four-byte colour layout that
        /// SUMaterialGetColor fills.
        /// </summary>
        public struct SUColor { public byte red, green, blue, alpha; }

        /// <summary>
        /// A 4×4 matrix; mRC is row R, column C. The SDK stores its 16 values column by column,
        /// so the fields are declared in that order (the translation is m03, m13, m23).
        /// </summary>
        public struct SUTransformation
        {
            /// <summary>
            /// Sixteen sequential doubles, 128 bytes, let SUGroupGetTransform and
            /// SUComponentInstanceGetTransform fill the struct through ref. A translation of (10,
            /// 20, 30) lands in m03, m13 and m23, the 13th to 15th values.
            /// </summary>
            public double m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
        }

        /// <summary>
        /// SUInitialize is meant to be called before the other SDK functions, and SUTerminate once
        /// reading is finished, as a pair.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void SUInitialize();
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void SUTerminate();
        /// <summary>
        /// The path is marshalled as UTF-8. A model that was created has to be released with
        /// SUModelRelease. The entities it hands out belong to the model and are not released on
        /// their own.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUModelCreateFromFile(ref SUModelRef model, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUModelGetEntities(SUModelRef model, ref SUEntitiesRef entities);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUModelRelease(ref SUModelRef model);
        /// <summary>
        /// The listing calls come in pairs: GetNum gives the count, then the Get call receives an
        /// array of that length as len and reports through count how many it wrote.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUEntitiesGetNumFaces(SUEntitiesRef entities, ref ulong count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUEntitiesGetFaces(SUEntitiesRef entities, ulong len, [Out] SUFaceRef[] faces, ref ulong count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUEntitiesGetNumGroups(SUEntitiesRef entities, ref ulong count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUEntitiesGetGroups(SUEntitiesRef entities, ulong len, [Out] SUGroupRef[] groups, ref ulong count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUEntitiesGetNumInstances(SUEntitiesRef entities, ref ulong count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUEntitiesGetInstances(SUEntitiesRef entities, ulong len, [Out] SUComponentInstanceRef[] instances, ref ulong count);
        /// <summary>
        /// These conversions return the drawing-element handle directly, not an SUResult, so they
        /// carry no error code to check.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern SUDrawingElementRef SUFaceToDrawingElement(SUFaceRef face);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern SUDrawingElementRef SUGroupToDrawingElement(SUGroupRef group);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern SUDrawingElementRef SUComponentInstanceToDrawingElement(SUComponentInstanceRef instance);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUGroupGetTransform(SUGroupRef group, ref SUTransformation transform);
        /// <summary>
        /// A group's entities are read directly. An instance's entities come through its definition
        /// (GetDefinition, then SUComponentDefinitionGetEntities), and its transform places that
        /// shared definition.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUGroupGetEntities(SUGroupRef group, ref SUEntitiesRef entities);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUComponentInstanceGetTransform(SUComponentInstanceRef instance, ref SUTransformation transform);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUComponentInstanceGetDefinition(SUComponentInstanceRef instance, ref SUComponentDefinitionRef definition);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUComponentDefinitionGetEntities(SUComponentDefinitionRef definition, ref SUEntitiesRef entities);
        /// <summary>
        /// The helper triangulates one face. Each helper created here needs SUMeshHelperRelease
        /// once its vertices and indices have been read.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUMeshHelperCreate(ref SUMeshHelperRef helper, SUFaceRef face);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUMeshHelperGetNumVertices(SUMeshHelperRef helper, ref ulong count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUMeshHelperGetVertices(SUMeshHelperRef helper, ulong len, [Out] SUPoint3D[] vertices, ref ulong count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUMeshHelperGetNumTriangles(SUMeshHelperRef helper, ref ulong count);
        /// <summary>
        /// Indices come three per triangle and point into the vertex array: four triangles need a
        /// 12-element array.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUMeshHelperGetVertexIndices(SUMeshHelperRef helper, ulong len, [Out] ulong[] indices, ref ulong count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUMeshHelperRelease(ref SUMeshHelperRef helper);
        /// <summary>
        /// MarshalAs U1 matches the SDK's one-byte bool. The default bool marshalling would use a
        /// four-byte Win32 BOOL and misread the value.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUDrawingElementGetHidden(SUDrawingElementRef element, [MarshalAs(UnmanagedType.U1)] ref bool hidden);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUDrawingElementGetLayer(SUDrawingElementRef element, ref SULayerRef layer);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUDrawingElementGetMaterial(SUDrawingElementRef element, ref SUMaterialRef material);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SULayerGetVisibility(SULayerRef layer, [MarshalAs(UnmanagedType.U1)] ref bool visible);
        /// <summary>
        /// A nonzero result means no material was obtained for that side, and the returned
        /// reference should not be used.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUFaceGetFrontMaterial(SUFaceRef face, ref SUMaterialRef material);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUFaceGetBackMaterial(SUFaceRef face, ref SUMaterialRef material);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUMaterialGetColor(SUMaterialRef material, ref SUColor color);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUMaterialGetOpacity(SUMaterialRef material, ref double alpha);
        /// <summary>
        /// The material type arrives as a plain int, the numeric value of the SDK's material-type
        /// enumeration.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUMaterialGetType(SUMaterialRef material, ref int type);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUMaterialGetTexture(SUMaterialRef material, ref SUTextureRef texture);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUMaterialGetName(SUMaterialRef material, ref SUStringRef name);
        /// <summary>
        /// Width and height are the texture's pixel size; sScale and tScale are its scale factors.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUTextureGetDimensions(SUTextureRef texture, ref ulong width, ref ulong height, ref double sScale, ref double tScale);
        /// <summary>
        /// The target file path is passed as UTF-8, like the model path.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUTextureWriteToFile(SUTextureRef texture, [MarshalAs(UnmanagedType.LPUTF8Str)] string filePath);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUTextureGetFileName(SUTextureRef texture, ref SUStringRef name);
        /// <summary>
        /// A name is read in three steps: create the string here, fill it with SUMaterialGetName or
        /// SUTextureGetFileName, then let ReadString decode and release it.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUStringCreate(ref SUStringRef s);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int SUStringRelease(ref SUStringRef s);
        /// <summary>
        /// These two are private because ReadString is their only intended caller and it pairs them
        /// with the release.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int SUStringGetUTF8Length(SUStringRef s, ref ulong length);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int SUStringGetUTF8(SUStringRef s, ulong length, [Out] byte[] chars, ref ulong copied);
    }
}
