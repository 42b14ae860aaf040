/*
 * Writes bar sets to a BVBS (.abs) file for bending machines: one BF2D block per bar position
 * (mark), with the header (project, drawing, mark, length, count, weight, diameter, steel grade),
 * the geometry as straight legs and bend angles, and the block checksum. Unmarked bars are skipped
 * when the config asks; identical positions can be collapsed into one block with the counts added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models;

namespace RalnoVan.Helpers
{
    public sealed class BvbsResult
    {
        public int BlocksWritten { get; set; }
        /// <summary>The text written to the file.</summary>
        public string Preview { get; set; } = "";
    }

    public sealed class BvbsService
    {
        private readonly RebarTakeoffReader _reader;

        public BvbsService(RebarTakeoffReader reader) { _reader = reader; }

        public BvbsResult Export(List<Rebar> bars, BvbsConfig cfg, string path)
        {
            var items = new List<RebarTakeoffReader.TakeoffItem>();
            foreach (Rebar bar in bars)
            {
                var item = _reader.Read(bar, cfg.MarkParameter);
                if (item.Mark.Length == 0 && cfg.SkipUnmarked) continue;
                var same = cfg.CollapseIdentical
                    ? items.FirstOrDefault(i => i.Mark == item.Mark && i.DiameterMm == item.DiameterMm
                        && i.LengthMm == item.LengthMm && i.SegmentsMm.SequenceEqual(item.SegmentsMm)
                        && i.BendAnglesDeg.SequenceEqual(item.BendAnglesDeg))
                    : null;
                if (same != null) same.Count += item.Count;
                else items.Add(item);
            }

            var sb = new StringBuilder();
            foreach (var item in items) sb.Append(Block(item, cfg)).Append("\r\n");
            string text = sb.ToString();
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return new BvbsResult { BlocksWritten = items.Count, Preview = text };
        }

        private static string Block(RebarTakeoffReader.TakeoffItem item, BvbsConfig cfg)
        {
            var inv = CultureInfo.InvariantCulture;
            double kg = item.LengthMm / 1000.0 * item.Count * RebarUtils.BarWeightPerMeter(item.DiameterMm);
            var sb = new StringBuilder("BF2D@");
            sb.Append("Hj").Append(Field(cfg.ProjectCode)).Append('@');
            sb.Append('r').Append(Field(cfg.DrawingCode)).Append('@');
            sb.Append("i@");
            sb.Append('p').Append(Field(item.Mark)).Append('@');
            sb.Append('l').Append(item.LengthMm.ToString("0", inv)).Append('@');
            sb.Append('n').Append(item.Count.ToString(inv)).Append('@');
            sb.Append('e').Append(kg.ToString("0.000", inv)).Append('@');
            sb.Append('d').Append(item.DiameterMm.ToString("0.#", inv)).Append('@');
            sb.Append('g').Append(Field(cfg.SteelGrade)).Append('@');
            sb.Append('G');
            var legs = item.SegmentsMm.Count > 0 ? item.SegmentsMm : new List<double> { item.LengthMm };
            for (int i = 0; i < legs.Count; i++)
            {
                double w = i < item.BendAnglesDeg.Count ? item.BendAnglesDeg[i] : 0;
                sb.Append('l').Append(legs[i].ToString("0", inv)).Append('@');
                sb.Append('w').Append(w.ToString("0", inv)).Append('@');
            }
            sb.Append('C');
            sb.Append((char)Checksum(sb.ToString())).Append('@');
            return sb.ToString();
        }

        /// <summary>
        /// BVBS block checksum: 96 minus the sum of the character codes up to and including the
        /// "C" of the checksum field, modulo 32.
        /// </summary>
        private static int Checksum(string upToC) => 96 - upToC.Sum(c => (int)c) % 32;

        /// <summary>The field separator may not stand inside a value.</summary>
        private static string Field(string s) => (s ?? "").Replace("@", "");
    }
}
