using System;
using System.Collections.Generic;
using RalnoVan.Models.IngEstruc;
using RalnoVan.Services.IngEstruc;
using RalnoVan.Services.IngEstruc.FEM;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>The frame engine behind CmdIngEstruc solves a small frame for a load case.</summary>
    public class FrameFemTests
    {
        /// <summary>A horizontal bar fixed at one end; the engine works in N and mm, so node coordinates are mm.</summary>
        private static StructuralModel Cantilever(double lengthMm, double loadKn, bool fixedBase = true)
        {
            var model = new StructuralModel();
            var b = new StructuralNode { Id = 0, Label = "A", X = 0, Y = 0, Z = 0 };
            if (fixedBase) { b.FixUx = b.FixUy = b.FixUz = b.FixRx = b.FixRy = b.FixRz = true; }
            else { b.FixUx = b.FixUy = b.FixUz = true; }
            var tip = new StructuralNode { Id = 1, Label = "B", X = lengthMm, Y = 0, Z = 0 };
            model.Nodes.Add(b);
            model.Nodes.Add(tip);
            var mat = StructuralMaterial.Concrete25MPa();
            var sec = CrossSection.Column30x30();
            model.Materials.Add(mat);
            model.Sections.Add(sec);
            model.Elements.Add(new StructuralElement { Id = 0, Label = "V1", Type = ElementType.Beam, NodeI = b, NodeJ = tip, Section = sec, Material = mat });
            var live = LoadCase.LiveLoad();   // the dead case would add the bar's self-weight
            model.LoadCases.Add(live);
            model.PointLoads.Add(new PointLoad { NodeId = 1, CaseId = live.Id, Direction = LoadDirection.GlobalZ, Value = -loadKn });
            return model;
        }

        [Fact]
        public void Cantilever_tip_deflection_is_PL3_over_3EI_and_the_support_takes_the_load()
        {
            var model = Cantilever(3000.0, 10.0);
            var results = new FrameFEMEngine().AnalyzeCases(model, model.LoadCases);

            var r = results[LoadCase.LiveLoad().Id];
            double e = 25000;                          // N/mm^2
            double i = 300 * Math.Pow(300, 3) / 12.0;  // mm^4
            double expected = 10000.0 * Math.Pow(3000.0, 3) / (3 * e * i); // mm
            double uz = r.NodeDisp[1][2];
            Assert.True(uz < 0, "the tip moves down under a downward load");
            Assert.InRange(Math.Abs(uz), expected * 0.97, expected * 1.05);
            Assert.Equal(10.0, r.NodeReac[0][2], 1);
        }

        [Fact]
        public void A_tip_moment_in_kNm_rotates_the_cantilever_ML_over_EI_and_the_support_takes_it()
        {
            var model = Cantilever(3000.0, 0.0);
            // Components 3 to 5 of a point load are the moments about X, Y and Z, in kN·m.
            model.PointLoads.Add(new PointLoad { NodeId = 1, CaseId = LoadCase.LiveLoad().Id, Direction = (LoadDirection)4, Value = 10.0 });
            var r = new FrameFEMEngine().AnalyzeCases(model, model.LoadCases)[LoadCase.LiveLoad().Id];

            double e = 25000;                          // N/mm^2
            double i = 300 * Math.Pow(300, 3) / 12.0;  // mm^4
            double expected = 10.0e6 * 3000.0 / (e * i);   // rad
            Assert.InRange(Math.Abs(r.NodeDisp[1][4]), expected * 0.97, expected * 1.05);
            Assert.Equal(10.0, Math.Abs(r.NodeReac[0][4]), 1);
        }

        [Fact]
        public void Reanalysis_after_a_section_change_gives_new_results()
        {
            // What «Aplicar y re-analizar» leaves before the window runs its analysis again: the
            // model's own section resized and the model marked not analysed.
            var model = Cantilever(3000.0, 10.0);
            LoadCombinationService.RunAllCombinations(model);
            double before = model.Nodes[1].DispUz;

            model.Sections[0].H = 600;
            model.IsAnalyzed = false;
            LoadCombinationService.RunAllCombinations(model);

            Assert.True(model.IsAnalyzed);
            // Twice the depth, an eighth of the tip deflection.
            Assert.Equal(before / 8, model.Nodes[1].DispUz, 3);
        }

        [Fact]
        public void A_frame_restrained_in_fewer_than_six_directions_is_rejected()
        {
            var model = Cantilever(3000.0, 10.0, fixedBase: false);
            var ex = Assert.Throws<InvalidOperationException>(() => new FrameFEMEngine().AnalyzeCases(model, model.LoadCases));
            Assert.Contains("3", ex.Message);
        }

        [Fact]
        public void A_model_without_elements_is_rejected()
        {
            var model = Cantilever(3000.0, 10.0);
            model.Elements.Clear();
            Assert.Throws<InvalidOperationException>(() => new FrameFEMEngine().AnalyzeCases(model, new List<LoadCase> { LoadCase.LiveLoad() }));
        }
    }
}
