/*
 * Holds an imported 3D model as plain data: an SkpFile owns a list of SkpMesh, and each mesh has a
 * flat vertex list, triangle index triplets into that list, and one SkpMaterial. Meshes whose
 * materials share a texture path, or have the same RGBA colour, produce the same material Key, so
 * they can be merged under that key. The bounding box Min/Max is stored in Revit internal feet and
 * is converted to millimetres only when read, through UnitConv. SkpPrimitive carries the
 * parameters of a sphere, cylinder or cone.
 */
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;

namespace MelmeBex.Models.Skp
{
    /// <summary>Material SKP. Color base y, si está texturizado, imagen a incrustar.</summary>
    public class SkpMaterial
    {
        public string Name { get; set; } = "Default";
        public byte R { get; set; } = 200;
        public byte G { get; set; } = 200;
        public byte B { get; set; } = 200;
        public byte A { get; set; } = 255;
        /// <summary>null si no tiene textura.</summary>
        
        public string TexturePath { get; set; }
        public double TexRealWidthMm { get; set; }  = 0;
        public double TexRealHeightMm { get; set; } = 0;
        /// <summary>
        /// An empty path counts as untextured, just like null. Key then uses the colour form; the
        /// default material gives col:200_200_200_255.
        /// </summary>
        public bool IsTextured => !string.IsNullOrEmpty(TexturePath);
        /// <summary>Clave única de fusión: misma textura o mismo color => misma clave.</summary>
        public string Key => IsTextured ? "tex:" + TexturePath : $"col:{R}_{G}_{B}_{A}";
    }

    /// <summary>Malla SKP: vértices + triángulos + material.</summary>
    public class SkpMesh
    {
        public List<XYZ> Vertices { get; } = new();
        /// <summary>
        /// Each run of three entries indexes into Vertices. TotalTriangles divides the count by
        /// three with integer division, so a trailing incomplete group is not counted.
        /// </summary>
        public List<int> Triangles { get; } = new();   // índices, triplets
        public SkpMaterial Material { get; set; } = new();
    }

    /// <summary>Primitiva analítica reconocida en una malla.</summary>
    public class SkpPrimitive
    {
        public SkpPrimitiveKind Kind { get; set; }
        public XYZ  Center     { get; set; } = XYZ.Zero;   // esfera
        public XYZ  AxisStart  { get; set; } = XYZ.Zero;   // cilindro: centro de la base
        /// <summary>
        /// Defaults to the Z direction, so an axis that is never set points straight up.
        /// </summary>
        public XYZ  Axis       { get; set; } = XYZ.BasisZ; // cilindro/cono: dirección
        public double Radius    { get; set; }              // esfera/cilindro/cono
        public double TopRadius { get; set; }              // cono
        public double Height    { get; set; }              // cilindro/cono
    }

    public class SkpFile
    {
        public string Path { get; set; } = "";
        public string Name { get; set; } = "";
        public List<SkpMesh> Meshes { get; } = new();
        /// <summary>
        /// Both corners default to the origin, so every mm dimension reads 0 until they are set.
        /// </summary>
        public XYZ Min { get; set; } = new(0, 0, 0);
        public XYZ Max { get; set; } = new(0, 0, 0);

        // --- Dimensiones en mm (Revit internamente usa pies) ---
        public double WidthMm  => UnitConv.FromInternal(Max.X - Min.X);
        public double DepthMm  => UnitConv.FromInternal(Max.Y - Min.Y);
        public double HeightMm => UnitConv.FromInternal(Max.Z - Min.Z);
        /// <summary>
        /// Recomputed by walking all meshes on every read; nothing is cached.
        /// </summary>
        public int TotalTriangles { get { int n = 0; foreach (var m in Meshes) n += m.Triangles.Count / 3; return n; } }
    }

    internal static class UnitConv
    {
        /// <summary>
        /// One foot is 304.8 mm, so a 10 ft extent reads as 3048 mm.
        /// </summary>
        public static double FromInternal(double ft) => ft * 304.8; // pies → mm
    }
}
