/*
 * Loads a .skp file through the SketchUp C SDK and turns it into per-material triangle meshes in
 * feet, then centres the result. Read checks the path and the SDK, and ReadWithSdk opens the model
 * and walks it with CollectEntities. That walk recurses through groups and component instances,
 * composing their transforms and passing a material down to the children. A ReadCtx holds all
 * state of one read: meshes keyed by material, a material cache keyed by native pointer, the
 * running bounding box, the texture folder and a visibility flag. After the walk, meshes are
 * welded, empty ones are dropped, the bounds are stored and the model is moved to the origin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using MelmeBex.Localization;
using MelmeBex.Models.Skp;
using Diagnostics2;

namespace MelmeBex.Services.Skp
{
    /// <summary>
    /// Lee un archivo .skp y lo vuelve geometría en memoria
    /// </summary>
    public class SkpReaderService
    {
        /// <summary>
        /// These two properties only forward SketchUpSdkInterop values, so callers can check for
        /// the SDK before calling Read and show where the DLL is expected.
        /// </summary>
        public bool SdkAvailable => SketchUpSdkInterop.IsAvailable;

        public string ExpectedSdkPath => SketchUpSdkInterop.ExpectedDllPath;

        public SkpFile Read(string path)
        {
            // A blank or missing path fails early with FileNotFoundException, before any SDK call.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException(Lang.Get("Skp_ArchivoInvalido"), path);

            // Sin el SDK no hay nada que hacer aquí
            if (!SdkAvailable)
                throw new InvalidOperationException(
                    string.Format(Lang.Get("Skp_Err_SinSdk"),
                        Path.GetDirectoryName(SketchUpSdkInterop.ExpectedDllPath)));

            var file = new SkpFile { Path = path, Name = Path.GetFileNameWithoutExtension(path) };

            // A missing DLL, a missing export or a DLL of the wrong bitness all become the same
            // localized no-SDK message, with the original exception kept as the inner exception;
            // other exceptions from the read pass through unchanged.
            try
            {
                ReadWithSdk(path, file);
            }
            catch (DllNotFoundException ex)
            {
                throw new InvalidOperationException(
                    string.Format(Lang.Get("Skp_Err_SinSdk"),
                        Path.GetDirectoryName(SketchUpSdkInterop.ExpectedDllPath)), ex);
            }
            catch (EntryPointNotFoundException ex)
            {
                throw new InvalidOperationException(
                    string.Format(Lang.Get("Skp_Err_SinSdk"),
                        Path.GetDirectoryName(SketchUpSdkInterop.ExpectedDllPath)), ex);
            }
            catch (BadImageFormatException ex)
            {
                throw new InvalidOperationException(
                    string.Format(Lang.Get("Skp_Err_SinSdk"),
                        Path.GetDirectoryName(SketchUpSdkInterop.ExpectedDllPath)), ex);
            }

            // Zero meshes means no visible face with triangles was found. Throwing here also keeps
            // CentrarEnOrigen from running, because Min and Max are only set when there is at
            // least one mesh.
            if (file.Meshes.Count == 0)
                throw new InvalidOperationException(Lang.Get("Skp_Err_SinGeometria"));

            CentrarEnOrigen(file);
            return file;
        }

        /// <summary>
        /// SUInitialize and SUTerminate bracket the whole read, and the model is released in the
        /// inner finally, so it is always freed before the SDK terminates, even when the walk
        /// throws.
        /// </summary>
        private static void ReadWithSdk(string path, SkpFile file)
        {
            SketchUpSdkInterop.SUInitialize();
            try
            {
                var model = default(SketchUpSdkInterop.SUModelRef);
                int cc = SketchUpSdkInterop.SUModelCreateFromFile(ref model, path);
                // A nonzero result is an error code, which DescribirError turns into a message;
                // every SDK call below uses the same convention that zero means success.
                if (cc != 0)
                    throw new InvalidOperationException(SketchUpSdkInterop.DescribirError(cc));

                try
                {
                    var entities = default(SketchUpSdkInterop.SUEntitiesRef);
                    SketchUpSdkInterop.SUModelGetEntities(model, ref entities);

                    // Each read gets its own texture folder under the temp path, named from the
                    // sanitized file name plus the first 8 hex digits of a new GUID, so two reads
                    // of the same file do not share a folder.
                    var ctx = new ReadCtx
                    {
                        TexDir = Path.Combine(Path.GetTempPath(), "MelmeBex", "SkpTextures",
                                 SanitizeName(file.Name) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8)),
                    };

                    // Recorre la geometria
                    CollectEntities(entities, Identity(), ctx, heredado: null);

                    // Agrega las mallas agrupadas por material
                    foreach (var mesh in ctx.MeshesByMat.Values)
                    {
                        // A mesh can stay empty because MeshFor creates it before the face's
                        // triangulation is tried, and that triangulation can fail or yield
                        // nothing.
                        if (mesh.Vertices.Count == 0 || mesh.Triangles.Count == 0) continue;
                        // Fusion de vertices
                        SkpMeshOps.WeldInPlace(mesh, 1e-6);
                        // Checked again because welding changes the vertex and triangle lists.
                        if (mesh.Vertices.Count > 0 && mesh.Triangles.Count > 0)
                            file.Meshes.Add(mesh);
                    }

                    // Guarda la caja envolvente del modelo
                    if (file.Meshes.Count > 0)
                    {
                        // The bounds come from every vertex written during the walk, already in
                        // world coordinates and feet.
                        file.Min = new XYZ(ctx.Bounds.MinX, ctx.Bounds.MinY, ctx.Bounds.MinZ);
                        file.Max = new XYZ(ctx.Bounds.MaxX, ctx.Bounds.MaxY, ctx.Bounds.MaxZ);
                    }
                }
                finally
                {
                    SketchUpSdkInterop.SUModelRelease(ref model);
                }
            }
            finally
            {
                SketchUpSdkInterop.SUTerminate();
            }
        }

        // Recorre todo el modelo: caras, grupos y componentes. 
        private static void CollectEntities(SketchUpSdkInterop.SUEntitiesRef entities,
                                            SketchUpSdkInterop.SUTransformation tr,
                                            ReadCtx ctx, SkpMaterial heredado)
        {
            // Caras
            ulong nFaces = 0;
            // Counts are read first to size the arrays; got is the number the SDK actually filled,
            // and the loops use it instead of the requested count.
            SketchUpSdkInterop.SUEntitiesGetNumFaces(entities, ref nFaces);
            if (nFaces > 0)
            {
                var faces = new SketchUpSdkInterop.SUFaceRef[nFaces];
                ulong got = 0;
                SketchUpSdkInterop.SUEntitiesGetFaces(entities, nFaces, faces, ref got);

                for (ulong i = 0; i < got; i++)
                {
                    // Conjunto cara -> SUDrawingElementRef -> SULayerRef
                    if (!Visible(ctx, () => SketchUpSdkInterop.SUFaceToDrawingElement(faces[i])))
                        continue;

                    // Material frontal, luego el heredado, luego el dorsal y al final el color por defecto.
                    var mat = MaterialDeCara(faces[i], ctx, heredado);
                    // Faces whose materials share a key append to the same mesh, so one mesh
                    // gathers triangles from many faces across all groups and components.
                    var mesh = ctx.MeshFor(mat);

                    // La triangulación de la cara.
                    var helper = default(SketchUpSdkInterop.SUMeshHelperRef);
                    // Faces whose triangulation cannot be created are skipped. Once created, the
                    // helper must be released, hence the finally, which also runs on the continue
                    // statements inside the try.
                    if (SketchUpSdkInterop.SUMeshHelperCreate(ref helper, faces[i]) != 0) continue;
                    try
                    {
                        ulong nv = 0, nt = 0;
                        SketchUpSdkInterop.SUMeshHelperGetNumVertices(helper, ref nv);
                        if (nv == 0) continue;
                        var verts = new SketchUpSdkInterop.SUPoint3D[nv];
                        ulong gotV = 0;
                        SketchUpSdkInterop.SUMeshHelperGetVertices(helper, nv, verts, ref gotV);

                        SketchUpSdkInterop.SUMeshHelperGetNumTriangles(helper, ref nt);
                        if (nt == 0) continue;
                        var idx = new ulong[nt * 3];
                        ulong gotI = 0;
                        SketchUpSdkInterop.SUMeshHelperGetVertexIndices(helper, nt * 3, idx, ref gotI);

                        // The helper's indices start at 0 for each face, so they are offset by the
                        // number of vertices the mesh had before this face. Example: if the mesh
                        // already holds 40 vertices, helper index 2 becomes 42.
                        int baseIdx = mesh.Vertices.Count;
                        for (ulong v = 0; v < gotV; v++)
                        {
                            // Espacio local a global y de pulgadas a pies.
                            var p = Apply(tr, verts[v].x, verts[v].y, verts[v].z);
                            // The division comes after the transform, so translations in the
                            // transform are converted too; x = 24 becomes 2.
                            double x = p.x / 12, y = p.y / 12, z = p.z / 12;
                            mesh.Vertices.Add(new XYZ(x, y, z));
                            ctx.Bounds.Add(x, y, z);
                        }
                        // gotI counts index entries, three per triangle.
                        for (ulong t = 0; t < gotI; t++)
                            mesh.Triangles.Add(baseIdx + (int)idx[t]);
                    }
                    finally
                    {
                        SketchUpSdkInterop.SUMeshHelperRelease(ref helper);
                    }
                }
            }

            // Grupos.
            ulong nGroups = 0;
            // Groups are read only when the count call succeeds; a failed transform read falls
            // back to identity, while a failed entities read skips the group.
            if (SketchUpSdkInterop.SUEntitiesGetNumGroups(entities, ref nGroups) == 0 && nGroups > 0)
            {
                var groups = new SketchUpSdkInterop.SUGroupRef[nGroups];
                ulong got = 0;
                SketchUpSdkInterop.SUEntitiesGetGroups(entities, nGroups, groups, ref got);
                for (ulong i = 0; i < got; i++)
                {
                    var elem = SketchUpSdkInterop.SUGroupToDrawingElement(groups[i]);
                    if (!Visible(ctx, () => elem)) continue;

                    var tg = default(SketchUpSdkInterop.SUTransformation);
                    if (SketchUpSdkInterop.SUGroupGetTransform(groups[i], ref tg) != 0) tg = Identity();
                    var sub = default(SketchUpSdkInterop.SUEntitiesRef);
                    if (SketchUpSdkInterop.SUGroupGetEntities(groups[i], ref sub) != 0) continue;
                    // Multiply(tr, tg) nests the group's transform inside the parent's, so a
                    // vertex is moved by the group first and then by each enclosing level. The
                    // group's own material, if any, replaces the inherited one for everything
                    // inside it.
                    CollectEntities(sub, Multiply(tr, tg), ctx, MaterialDeElemento(elem, ctx) ?? heredado);
                }
            }

            // Componentes. 
            ulong nInst = 0;
            // Instances follow the same pattern as groups, but their entities come from the
            // component definition, so each instance of a definition is walked separately with its
            // own transform.
            if (SketchUpSdkInterop.SUEntitiesGetNumInstances(entities, ref nInst) == 0 && nInst > 0)
            {
                var insts = new SketchUpSdkInterop.SUComponentInstanceRef[nInst];
                ulong got = 0;
                SketchUpSdkInterop.SUEntitiesGetInstances(entities, nInst, insts, ref got);
                for (ulong i = 0; i < got; i++)
                {
                    var elem = SketchUpSdkInterop.SUComponentInstanceToDrawingElement(insts[i]);
                    if (!Visible(ctx, () => elem)) continue;

                    var ti = default(SketchUpSdkInterop.SUTransformation);
                    if (SketchUpSdkInterop.SUComponentInstanceGetTransform(insts[i], ref ti) != 0) ti = Identity();

                    var def = default(SketchUpSdkInterop.SUComponentDefinitionRef);
                    if (SketchUpSdkInterop.SUComponentInstanceGetDefinition(insts[i], ref def) != 0) continue;
                    var sub = default(SketchUpSdkInterop.SUEntitiesRef);
                    if (SketchUpSdkInterop.SUComponentDefinitionGetEntities(def, ref sub) != 0) continue;
                    CollectEntities(sub, Multiply(tr, ti), ctx, MaterialDeElemento(elem, ctx) ?? heredado);
                }
            }
        }

        // Visibilidad de la cara o del grupo.
        private static bool Visible(ReadCtx ctx, Func<SketchUpSdkInterop.SUDrawingElementRef> elemento)
        {
            // Once filtering is switched off it stays off for the rest of this read, and
            // everything counts as visible.
            if (!ctx.FiltrarVisibilidad) return true;
            try
            {
                // The element comes through a delegate so that the conversion call itself runs
                // inside the try, and an EntryPointNotFoundException it raises is caught too.
                var e = elemento();
                // An element with a null pointer cannot be queried, so it is kept as visible and
                // not dropped.
                if (e.ptr == IntPtr.Zero) return true;

                bool hidden = false;
                if (SketchUpSdkInterop.SUDrawingElementGetHidden(e, ref hidden) == 0 && hidden)
                    return false;

                var layer = default(SketchUpSdkInterop.SULayerRef);
                // An element is hidden either by its own hidden flag or by an invisible layer; a
                // failed query hides nothing.
                if (SketchUpSdkInterop.SUDrawingElementGetLayer(e, ref layer) == 0 && layer.ptr != IntPtr.Zero)
                {
                    bool visible = true;
                    if (SketchUpSdkInterop.SULayerGetVisibility(layer, ref visible) == 0 && !visible)
                        return false;
                }
                return true;
            }
            catch (EntryPointNotFoundException)
            {
                // If the SDK lacks one of these functions, filtering is turned off for the whole
                // read, so faces are not dropped and no further calls are tried.
                ctx.FiltrarVisibilidad = false;
                return true;
            }
        }

        // Material de la cara: frontal, luego el heredado, luego el dorsal y al final el color por omision.
        private static SkpMaterial MaterialDeCara(SketchUpSdkInterop.SUFaceRef face, ReadCtx ctx,
                                                  SkpMaterial heredado)
        {
            var mat = default(SketchUpSdkInterop.SUMaterialRef);
            if (SketchUpSdkInterop.SUFaceGetFrontMaterial(face, ref mat) == 0 && mat.ptr != IntPtr.Zero)
                return Convertir(mat, ctx);

            // An inherited group or component material comes before the back material, so only
            // faces with no front material and no painted container above them reach the back
            // side.
            if (heredado != null) return heredado;

            var back = default(SketchUpSdkInterop.SUMaterialRef);
            try
            {
                if (SketchUpSdkInterop.SUFaceGetBackMaterial(face, ref back) == 0 && back.ptr != IntPtr.Zero)
                    return Convertir(back, ctx);
            }
            catch (EntryPointNotFoundException) { }

            // ctx.Default is the same instance for the whole read, used when no material is found
            // anywhere.
            return ctx.Default;
        }

        // Material de un DrawingElement (grupo o componente)
        private static SkpMaterial MaterialDeElemento(SketchUpSdkInterop.SUDrawingElementRef elemento,
                                                      ReadCtx ctx)
        {
            try
            {
                // Returning null lets the caller keep the inherited material through its ??
                // fallback.
                if (elemento.ptr == IntPtr.Zero) return null;
                var mat = default(SketchUpSdkInterop.SUMaterialRef);
                return SketchUpSdkInterop.SUDrawingElementGetMaterial(elemento, ref mat) == 0
                       && mat.ptr != IntPtr.Zero
                    ? Convertir(mat, ctx)
                    : null;
            }
            catch (EntryPointNotFoundException) { return null; }
        }

        // Pasa un SUMaterialRef a SkpMaterial y guarda la textura (cacheada por puntero).
        private static SkpMaterial Convertir(SketchUpSdkInterop.SUMaterialRef mat, ReadCtx ctx)
        {
            // The native pointer identifies the material within the open model, so each material
            // is converted, and its texture written, once per read.
            if (ctx.MatByRef.TryGetValue(mat.ptr, out var cached)) return cached;

            string name = GetMaterialName(mat);

            var sk = new SkpMaterial();
            var c = default(SketchUpSdkInterop.SUColor);
            if (SketchUpSdkInterop.SUMaterialGetColor(mat, ref c) == 0)
            {
                sk.R = c.red;
                sk.G = c.green;
                sk.B = c.blue;
                sk.A = c.alpha;
            }

            // Opacity, when it can be read, overrides the colour's alpha; it is clamped to [0,1]
            // and scaled, so 0.5 gives Math.Round(127.5) = 128.
            double alpha = 1.0;
            if (SketchUpSdkInterop.SUMaterialGetOpacity(mat, ref alpha) == 0)
                sk.A = (byte)Math.Round(Math.Max(0, Math.Min(1, alpha)) * 255.0);

            // Lo nombra a partir del color para reconocerlo.
            sk.Name = string.IsNullOrEmpty(name) ? $"SKP_{sk.R}_{sk.G}_{sk.B}" : name;

            // Textures are only looked for when the SDK reports material type 1 or 2.
            int type = 0;
            if (SketchUpSdkInterop.SUMaterialGetType(mat, ref type) == 0 && (type == 1 || type == 2))
            {
                var tex = default(SketchUpSdkInterop.SUTextureRef);
                if (SketchUpSdkInterop.SUMaterialGetTexture(mat, ref tex) == 0 && tex.ptr != IntPtr.Zero)
                    ExtractTexture(tex, sk, ctx);
            }

            // The cache is filled after conversion, so a material whose texture failed is still
            // cached and is not retried.
            ctx.MatByRef[mat.ptr] = sk;
            return sk;
        }

        // Guarda la textura en el disco como archivo temporal (png/jpg). 
        private static void ExtractTexture(SketchUpSdkInterop.SUTextureRef tex, SkpMaterial sk, ReadCtx ctx)
        {
            try
            {
                ulong pw = 0, ph = 0;
                double rw = 0, rh = 0;
                SketchUpSdkInterop.SUTextureGetDimensions(tex, ref pw, ref ph, ref rw, ref rh);
                // The SDK gives the real-world size in inches; multiplying by 25.4 stores
                // millimetres.
                sk.TexRealWidthMm = rw * 25.4;
                sk.TexRealHeightMm = rh * 25.4;

                // The extension of the texture's source file name is reused when it is at most
                // five characters including the dot; otherwise the image is written as .png.
                string ext = ".png";
                string fileName = GetTextureFileName(tex);
                if (!string.IsNullOrEmpty(fileName))
                {
                    string e = Path.GetExtension(fileName);
                    if (!string.IsNullOrEmpty(e) && e.Length <= 5) ext = e;
                }

                Directory.CreateDirectory(ctx.TexDir);
                // The file is named after the sanitized material name inside this read's folder.
                string dest = Path.Combine(ctx.TexDir, SanitizeName(sk.Name) + ext);
                // TexturePath is set only when the write reports success and a non-empty file
                // exists; otherwise the material has no texture path.
                if (SketchUpSdkInterop.SUTextureWriteToFile(tex, dest) == 0
                    && File.Exists(dest) && new FileInfo(dest).Length > 0)
                    sk.TexturePath = dest;
            }
            catch (Exception ex)
            {
                // Any texture failure is logged and swallowed, so Convertir still returns the
                // material, just without a texture.
                ErrorLogger.LogException("Skp", "SkpReaderService.ExtractTexture", ex);
            }
        }

        /// <summary>
        /// Returns an empty string on any failure, which makes Convertir use a colour-based name;
        /// the SUStringRef is created before it is filled and released here when filling fails.
        /// </summary>
        private static string GetMaterialName(SketchUpSdkInterop.SUMaterialRef mat)
        {
            var s = default(SketchUpSdkInterop.SUStringRef);
            if (SketchUpSdkInterop.SUStringCreate(ref s) != 0) return "";
            if (SketchUpSdkInterop.SUMaterialGetName(mat, ref s) != 0)
            {
                try { SketchUpSdkInterop.SUStringRelease(ref s); }
                catch (Exception ex) { ErrorLogger.LogException("Skp", "SkpReaderService.GetMaterialName", ex); }
                return "";
            }
            return SketchUpSdkInterop.ReadString(s);
        }

        /// <summary>
        /// Same pattern as GetMaterialName, for the texture's source file name.
        /// </summary>
        private static string GetTextureFileName(SketchUpSdkInterop.SUTextureRef tex)
        {
            var s = default(SketchUpSdkInterop.SUStringRef);
            if (SketchUpSdkInterop.SUStringCreate(ref s) != 0) return "";
            if (SketchUpSdkInterop.SUTextureGetFileName(tex, ref s) != 0)
            {
                try { SketchUpSdkInterop.SUStringRelease(ref s); }
                catch (Exception ex) { ErrorLogger.LogException("Skp", "SkpReaderService.GetTextureFileName", ex); }
                return "";
            }
            return SketchUpSdkInterop.ReadString(s);
        }

        // Centra el modelo en x e y y le deja la base a z = 0 para hacer el preview.
        private static void CentrarEnOrigen(SkpFile file)
        {
            // The new origin is the box centre in X and Y and its lowest Z. Example: Min (0,0,2)
            // and Max (10,4,5) give (5,2,2), so after the shift Min is (−5,−2,0) and Max is
            // (5,2,3).
            var origen = new XYZ((file.Min.X + file.Max.X) / 2.0,
                                 (file.Min.Y + file.Max.Y) / 2.0,
                                 file.Min.Z);
            // A model already centred with its base at z = 0 is left unchanged.
            if (origen.IsZeroLength()) return;

            foreach (var mesh in file.Meshes)
                for (int i = 0; i < mesh.Vertices.Count; i++)
                    mesh.Vertices[i] = mesh.Vertices[i] - origen;

            file.Min = file.Min - origen;
            file.Max = file.Max - origen;
        }

        /// <summary>
        /// Characters not allowed in file names become underscores, and a blank name becomes mat.
        /// </summary>
        private static string SanitizeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "mat";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }

        // Matrices de transformacion 

        private static SketchUpSdkInterop.SUTransformation Identity() =>
            new SketchUpSdkInterop.SUTransformation { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };

        // Aplica la transformacion afin a un punto.
        private static SketchUpSdkInterop.SUPoint3D Apply(SketchUpSdkInterop.SUTransformation t,
                                                          double x, double y, double z)
        {
            // The bottom row gives the homogeneous weight; for an affine transform it is 0,0,0,1
            // and w is 1. A weight near zero is replaced by 1 so the division stays finite.
            double w = t.m30 * x + t.m31 * y + t.m32 * z + t.m33;
            if (Math.Abs(w) < 1e-12) w = 1.0;

            return new SketchUpSdkInterop.SUPoint3D
            {
                x = (t.m00 * x + t.m01 * y + t.m02 * z + t.m03) / w,
                y = (t.m10 * x + t.m11 * y + t.m12 * z + t.m13) / w,
                z = (t.m20 * x + t.m21 * y + t.m22 * z + t.m23) / w,
            };
        }

        // Combina dos transformaciones: la composicion padre - hijo en los recorridos de los grupos anidados.
        private static SketchUpSdkInterop.SUTransformation Multiply(SketchUpSdkInterop.SUTransformation a,
                                                                    SketchUpSdkInterop.SUTransformation b)
        {
            // Row-by-column product R = A·B; applied to a point, B acts first and then A.
            var A = ToArray(a);
            var B = ToArray(b);
            var R = new double[4, 4];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    R[i, j] = A[i, 0] * B[0, j] + A[i, 1] * B[1, j] + A[i, 2] * B[2, j] + A[i, 3] * B[3, j];
            return FromArray(R);
        }

        /// <summary>
        /// Row i of the array holds mi0 to mi3, matching how Apply reads the fields; FromArray is
        /// the reverse mapping.
        /// </summary>
        private static double[,] ToArray(SketchUpSdkInterop.SUTransformation t) => new[,]
        {
            { t.m00, t.m01, t.m02, t.m03 },
            { t.m10, t.m11, t.m12, t.m13 },
            { t.m20, t.m21, t.m22, t.m23 },
            { t.m30, t.m31, t.m32, t.m33 },
        };

        private static SketchUpSdkInterop.SUTransformation FromArray(double[,] r) =>
            new SketchUpSdkInterop.SUTransformation
            {
                m00 = r[0, 0], m01 = r[0, 1], m02 = r[0, 2], m03 = r[0, 3],
                m10 = r[1, 0], m11 = r[1, 1], m12 = r[1, 2], m13 = r[1, 3],
                m20 = r[2, 0], m21 = r[2, 1], m22 = r[2, 2], m23 = r[2, 3],
                m30 = r[3, 0], m31 = r[3, 1], m32 = r[3, 2], m33 = r[3, 3],
            };

        // Estado de una lectura

        private sealed class ReadCtx
        {
            // Una malla por material con clave estable. 
            public SkpMesh MeshFor(SkpMaterial mat)
            {
                // Meshes are grouped by mat.Key, not by object; when several materials share a
                // key, the mesh keeps the first one as its Material.
                string key = mat.Key;
                if (!MeshesByMat.TryGetValue(key, out var m))
                {
                    m = new SkpMesh { Material = mat };
                    MeshesByMat[key] = m;
                }
                return m;
            }

            // Agrupa las mallas por material
            public readonly Dictionary<string, SkpMesh> MeshesByMat = new Dictionary<string, SkpMesh>();

            /// <summary>
            /// Converted materials by native pointer, filled by Convertir.
            /// </summary>
            public readonly Dictionary<IntPtr, SkpMaterial> MatByRef = new Dictionary<IntPtr, SkpMaterial>();
            public readonly BoundsAccumulator Bounds = new BoundsAccumulator();
            public string TexDir = "";
            /// <summary>
            /// Starts on, and Visible switches it off when the SDK lacks a visibility function.
            /// </summary>
            public bool FiltrarVisibilidad = true;
            /// <summary>
            /// Light grey fallback for faces that get no material from the face, its containers or
            /// its back side.
            /// </summary>
            public readonly SkpMaterial Default =
                new SkpMaterial { Name = "SKP_Default", R = 200, G = 200, B = 200, A = 255 };
        }

        /// <summary>
        /// Starts inverted (min at MaxValue, max at MinValue) so the first Add sets all six values;
        /// it is only read when at least one mesh exists.
        /// </summary>
        private sealed class BoundsAccumulator
        {
            public double MinX = double.MaxValue, MinY = double.MaxValue, MinZ = double.MaxValue;
            public double MaxX = double.MinValue, MaxY = double.MinValue, MaxZ = double.MinValue;

            public void Add(double x, double y, double z)
            {
                if (x < MinX) MinX = x; if (x > MaxX) MaxX = x;
                if (y < MinY) MinY = y; if (y > MaxY) MaxY = y;
                if (z < MinZ) MinZ = z; if (z > MaxZ) MaxZ = z;
            }
        }
    }
}
