/*
 * Holds mesh geometry as parts, each with a flat coordinate list, a face index list and an
 * optional material. It moves the geometry to and from a JSON object whose parts array uses the
 * same property names in both directions. MeshModel counts faces by walking each part's index
 * list. ComputeHash folds materials, quantized vertices and indices, in part order, into a 64-bit
 * FNV-1a value, so reordering parts or changing any index changes the fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Budgeting
{
    /// <summary>
    /// Malla de una parte: coordenadas planas (x, y, z), índices de caras
    /// y el material al que pertenece.
    /// </summary>
    internal sealed class MeshPart
    {
        /// <summary>
        /// Counts whole triples; integer division drops a trailing one or two coordinates.
        /// </summary>
        public int Vertices => V.Count / 3;
        public List<double> V = new List<double>();
        /// <summary>
        /// As Caras reads it, each face is a loop count followed by that many loops, each loop
        /// being a length and then that many indices.
        /// </summary>
        public List<int> F = new List<int>();
        /// <summary>
        /// May be null; WriteJson writes it as JSON null and ComputeHash substitutes a fixed
        /// string.
        /// </summary>
        public string Material;
    }

    internal sealed class MeshModel
    {
        public List<MeshPart> Partes = new List<MeshPart>();

        public int Caras
        {
            get
            {
                int n = 0;
                foreach (var p in Partes)
                {
                    // Example: F = [1, 3, 0, 1, 2] is one face with one loop of three indices.
                    // Here cnt = 1, the inner step moves i from 1 to 5, and n becomes 1.
                    for (int i = 0; i < p.F.Count;)
                    {
                        int cnt = p.F[i++];
                        for (int k = 0; k < cnt; k++) i += p.F[i] + 1;
                        n++;
                    }
                }
                return n;
            }
        }

        public static MeshModel FromJson(JsonElement idx)
        {
            var g = new MeshModel();
            // A missing or non-array parts property yields an empty model rather than an error.
            if (!idx.TryGetProperty(StringTable.ResourceString2369(), out var parts)
                || parts.ValueKind != JsonValueKind.Array) return g;
            foreach (var prt in parts.EnumerateArray())
            {
                var parte = new MeshPart();
                if (prt.TryGetProperty(StringTable.ResourceString2339(), out var mat)
                    && mat.ValueKind == JsonValueKind.String) parte.Material = mat.GetString();
                // GetDouble and GetInt32 throw on non-numeric entries, so one bad element fails
                // the whole read.
                if (prt.TryGetProperty(StringTable.ResourceString2370(), out var v) && v.ValueKind == JsonValueKind.Array)
                    foreach (var e in v.EnumerateArray()) parte.V.Add(e.GetDouble());
                if (prt.TryGetProperty(StringTable.ResourceString2371(), out var f) && f.ValueKind == JsonValueKind.Array)
                    foreach (var e in f.EnumerateArray()) parte.F.Add(e.GetInt32());
                g.Partes.Add(parte);
            }
            return g;
        }

        /// <summary>Serializa las partes en el mismo formato que lee
        /// <see cref="FromJson"/>.</summary>
        public void WriteJson(Utf8JsonWriter w)
        {
            w.WriteStartObject();
            w.WriteStartArray(StringTable.ResourceString2369());
            foreach (var p in Partes)
            {
                w.WriteStartObject();
                if (p.Material == null) w.WriteNull(StringTable.ResourceString2339()); else w.WriteString(StringTable.ResourceString2339(), p.Material);
                w.WriteStartArray(StringTable.ResourceString2370());
                // Coordinates are written rounded to four decimals, so a model read back holds the
                // rounded values.
                foreach (var v in p.V) w.WriteNumberValue(Math.Round(v, 4));
                w.WriteEndArray();
                w.WriteStartArray(StringTable.ResourceString2371());
                foreach (var f in p.F) w.WriteNumberValue(f);
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }

        /// <summary>
        /// Fingerprint de la geometría — FNV-1a 64-bit sobre el material,
        /// los vértices cuantizados a milésimas y los índices. Cambia ⇔ el
        /// modelo cambió.
        /// </summary>
        public string ComputeHash()
        {
            // FNV-1a 64-bit offset basis; each byte is XORed in and then multiplied by the FNV
            // prime.
            ulong h = 14695981039346656037UL;
            foreach (var p in Partes)
            {
                foreach (byte b in System.Text.Encoding.UTF8.GetBytes(p.Material ?? StringTable.ResourceString2372()))
                { h ^= b; h *= 1099511628211UL; }
                // Quantizes to thousandths, e.g. 1.2346 becomes 1235, so changes below about half
                // a thousandth leave the hash unchanged.
                foreach (var v in p.V) MixInt64((long)Math.Round(v * 1000.0), ref h);
                // Indices are widened to long, so each one adds eight bytes just like a
                // coordinate.
                foreach (var f in p.F) MixInt64(f, ref h);
            }
            return h.ToString(StringTable.ResourceString2271(), CultureInfo.InvariantCulture);
        }

        private static void MixInt64(long n, ref ulong h)
        {
            // Feeds the eight bytes of n from least to most significant.
            for (int i = 0; i < 8; i++) { h ^= (byte)(n >> (8 * i)); h *= 1099511628211UL; }
        }
    }
}
