/*
 * Tests the two commands that write rebar parameters. CmdRebarPartition builds a partition name
 * from the host's level and its Sector parameter, may copy the host's pour date into Comments, and
 * returns how many bars it wrote. CmdRebarNumbering writes each group's mark to its bars. The
 * helpers build a level N1, a host on it and hosted bars carrying Partition and Comments string
 * parameters.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Commands.RebarDetailing;
using RalnoVan.Helpers;
using RalnoVan.Models;
using RalnoVan.Services;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>Rebar numbering and pour partitions as the two commands write them.</summary>
    public class RebarPartitionTests
    {
        /// <summary>
        /// Adds a string parameter by name to e, set only when a value is given, and returns it so
        /// callers can change its id or lock it.
        /// </summary>
        private static Parameter Param(Element e, string name, string? value = null)
        {
            var p = new Parameter(name, StorageType.String);
            if (value != null) p.Set(value);
            e.Parameters.Add(p);
            return p;
        }

        /// <summary>
        /// Host on level N1 with a Fecha Vaciado value, and a Sector parameter only when sector is
        /// not null.
        /// </summary>
        private static (Document doc, Element host) Host(string? sector)
        {
            var doc = new Document();
            var nivel = doc.Add(new Level { Name = "N1" });
            var host = doc.Add(new FamilyInstance { LevelId = nivel.Id });
            if (sector != null) Param(host, "Sector", sector);
            Param(host, "Fecha Vaciado", "2026-03-01");
            return (doc, host);
        }

        private static Rebar Bar(Document doc, Element host, string? partition = null)
        {
            var r = doc.Add(new Rebar { HostId = host.Id });
            Param(r, "Partition", partition);
            Param(r, "Comments");
            return r;
        }

        [Fact]
        public void Partition_names_level_and_host_sector_and_copies_the_pour_date()
        {
            var (doc, host) = Host("S2");
            var bar = Bar(doc, host);
            // ByHostParameter reads the host's Sector; WritePourDate copies Fecha Vaciado into the
            // bar's Comments.
            var cfg = new RebarPartitionConfig { Source = PartitionSource.ByHostParameter, WritePourDate = true };

            // The return value counts bars written, here the single bar.
            Assert.Equal(1, CmdRebarPartition.Aplicar(doc, new[] { bar }, cfg));
            // Level name, hyphen, sector: N1 and S2 give N1-S2.
            Assert.Equal("N1-S2", bar.LookupParameter("Partition").AsString());
            Assert.Equal("2026-03-01", bar.LookupParameter("Comments").AsString());
        }

        [Fact]
        public void The_default_target_reaches_the_built_in_partition_the_schedule_groups_by()
        {
            var (doc, host) = Host("S1");
            var bar = doc.Add(new Rebar { HostId = host.Id });
            // The parameter has a non-English name but carries NUMBER_PARTITION_PARAM's id, so the
            // default target must be found by that built-in id, not by name.
            Param(bar, "Partición").Id = new ElementId(BuiltInParameter.NUMBER_PARTITION_PARAM);   // a host not in English

            Assert.Equal(1, CmdRebarPartition.Aplicar(doc, new[] { bar }, new RebarPartitionConfig()));
            var report = new BbsService(new RebarTakeoffReader(doc)).Build(new List<Rebar> { bar }, new BbsConfig { GroupBy = BbsGroupBy.Partition });
            // The schedule grouped by partition reads N1: the default config wrote the level
            // alone, although the host carries sector S1.
            Assert.Equal("N1", report.Rows[0].Group);
        }

        [Fact]
        public void A_bar_without_sector_is_skipped_or_takes_the_fallback()
        {
            var (doc, host) = Host(null);
            var bar = Bar(doc, host);
            var cfg = new RebarPartitionConfig { Source = PartitionSource.BySectorParameter };

            // The host has no Sector, so the bar is skipped and the count is 0.
            Assert.Equal(0, CmdRebarPartition.Aplicar(doc, new[] { bar }, cfg));
            cfg.SkipWhenNoSector = false;
            // With skipping off, the missing sector is replaced by S/S.
            Assert.Equal("N1-S/S", CmdRebarPartition.Particion(doc, bar, cfg));
        }

        [Fact]
        public void By_level_the_name_is_the_level_alone_and_existing_values_stay_without_overwrite()
        {
            var (doc, host) = Host("S1");
            var marcada = Bar(doc, host, "VIEJA");
            var libre = Bar(doc, host);
            var cfg = new RebarPartitionConfig { Source = PartitionSource.ByLevel, Overwrite = false };

            // With Overwrite false, only the bar with an empty Partition is written, so the count
            // is 1.
            Assert.Equal(1, CmdRebarPartition.Aplicar(doc, new[] { marcada, libre }, cfg));
            Assert.Equal("VIEJA", marcada.LookupParameter("Partition").AsString());
            Assert.Equal("N1", libre.LookupParameter("Partition").AsString());
        }

        [Fact]
        public void Numbering_writes_each_group_mark_and_skips_read_only_targets()
        {
            var doc = new Document();
            var a = doc.Add(new Rebar());
            var b = doc.Add(new Rebar());
            Param(a, "Mark");
            // b's Mark is read-only, so only a is written and the command returns 1.
            Param(b, "Mark").IsReadOnly = true;
            var g = new RebarNumberingService.NumberingGroup { Mark = "B01" };
            g.Rebars.AddRange(new[] { a, b });

            int n = CmdRebarNumbering.Aplicar(new[] { g }, new RebarNumberingConfig { AlsoWriteComments = false });

            Assert.Equal(1, n);
            Assert.Equal("B01", a.LookupParameter("Mark").AsString());
        }
    

        [Fact]
        public void Numbering_restarts_per_pour_partition_in_group_order()
        {
            var doc = new Document();
            Rebar Barra(string particion)
            {
                var r = doc.Add(new Rebar());
                Param(r, "Mark");
                Param(r, "Partition", particion);
                return r;
            }
            var a = Barra("P1");
            var b = Barra("P2");
            var c = Barra("P1");
            var g1 = new RebarNumberingService.NumberingGroup { Mark = "B1" };
            g1.Rebars.AddRange(new[] { a, b });
            var g2 = new RebarNumberingService.NumberingGroup { Mark = "B2" };
            g2.Rebars.Add(c);
            var cfg = new RebarNumberingConfig { Prefix = "B", StartNumber = 1, PadWidth = 2, RestartPerPartition = true };

            // RestartPerPartition numbers each partition separately, in group order: in P1, g1
            // gives a B01 and g2 gives c B02; in P2, g1 gives b B01. Prefix and PadWidth replace
            // the groups' own marks.
            CmdRebarNumbering.Aplicar(new[] { g1, g2 }, cfg);

            Assert.Equal(new[] { "B01", "B01", "B02" }, new[] { a, b, c }.Select(r => r.LookupParameter("Mark").AsString()));
        }
    }
}
