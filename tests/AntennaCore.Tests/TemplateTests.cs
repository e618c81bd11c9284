/*
 * Checks the embedded design templates. Each template, plus the tour project, is built into
 * geometry and meshed. Where a design spec exists, its parameter values are checked against the
 * spec ranges. The trained models, the tour's stored results and wave data, and a proposal from
 * the template designer are checked next. Last, one template is run through openEMS to see that
 * the frequency measured at -10 falls inside the template's own sweep band. The first two tests
 * stay in-process; the third launches openEMS in a temporary folder.
 */
using AntennaCore.Design;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;

namespace AntennaCore.Tests;

/// <summary>The embedded templates, the tour's data and the trained models of the AI design.</summary>
public class TemplateTests
{
    [Fact]
    public void TemplatesTourAndModelsLoad()
    {
        // The tour is appended as one more entry, so it gets the same build and mesh checks as the
        // templates.
        foreach (var (name, stem, create) in Templates.All.Append(("tour", "", Templates.TourProject)))
        {
            var p = create();
            var built = GeometryBuilder.Build(p);
            Assert.True(built.Success, name + ": " + string.Join("; ", built.Errors));
            // Requiring more than 1000 cells catches a mesh that collapsed, which a successful
            // build alone would not reveal.
            Assert.True(MeshGenerator.Generate(built.Model!, p.Simulation).CellCount > 1000, name);
            // Only entries with a design spec get the range check. Each value read back from the
            // project must lie within Lo..Hi of the input with the same name, and Single throws if
            // that name is missing or duplicated.
            if (DesignSpec.All.TryGetValue(stem, out var spec))
                Assert.All(spec.ValuesOf(p), v => Assert.InRange(v.Value, spec.Inputs.Single(i => i.Name == v.Key).Lo, spec.Inputs.Single(i => i.Name == v.Key).Hi));
        }
        // A spec's DualBand flag must match whether its model has a High part. The ! makes a spec
        // without a model fail with a null dereference rather than an assertion.
        Assert.All(DesignSpec.All, s => Assert.Equal(s.Value.DualBand, TemplateModel.ForTemplate(s.Key)!.High != null));
        Assert.InRange(Templates.TourProject().Results!.Port!.ToResults().Resonance().FrequencyHz, 2.3e9, 2.6e9);
        var wave = Templates.TourWave();
        // Re holds three components per grid point, so for example a 10×10×10 grid needs 3000
        // entries.
        Assert.True(wave.MaxAmplitude > 0 && wave.Re.Length == 3 * wave.Nx * wave.Ny * wave.Nz);
    }

    [Fact]
    public void AiDesignProposesValuesInsideTheSpec()
    {
        // patch_2450 serves both as the spec key and as the template stem looked up below.
        var spec = DesignSpec.All["patch_2450"];
        var model = TemplateModel.ForTemplate(spec.Key)!;
        // The values as the template builds them become both the preferred values and the source
        // of the board inputs.
        var prefer = spec.ValuesOf(Templates.All.Single(t => t.Stem == spec.Key).Build());
        // board is the subset of prefer whose inputs are marked Board.
        var board = spec.Inputs.Where(i => i.Board).ToDictionary(i => i.Name, i => prefer[i.Name]);
        var p = TemplateDesigner.Design(spec, model, 2.2e9, board, prefer);
        Assert.True(p.Reached, p.Note);
        // The window is the 2.2 GHz target ±1%: 2.2e9 × 0.99 = 2.178e9 and 2.2e9 × 1.01 = 2.222e9.
        Assert.InRange(p.PredictedHz, 2.178e9, 2.222e9);
        // RangeOf is given the proposed values, so one input's range can depend on the others; the
        // 1e-3 slack absorbs rounding at the limits.
        Assert.All(spec.Inputs, i => Assert.InRange(p.Values[i.Name], spec.RangeOf(i, p.Values).Lo - 1e-3, spec.RangeOf(i, p.Values).Hi + 1e-3));
        // A frequency the model never saw is refused, not reached.
        Assert.False(TemplateDesigner.Design(spec, model, 20e9, board, prefer).Reached);
    }

    [Fact]
    public async Task TemplateResonatesInItsBand()
    {
        var p = Templates.PrintedIfa();
        var s = p.Simulation;
        // The template's band is captured first, because the next lines overwrite FStartGHz and
        // FStopGHz.
        var (lo, hi) = (s.FStartGHz * 1e9, s.FStopGHz * 1e9);
        s.ChoosePreset(SimulationPreset.Fast);
        (s.FStartGHz, s.FStopGHz, s.Threads, s.CurrentDistribution) = (1, 5, 1, false);
        var output = await new OpenEmsRunner(Samples.OpenEms).RunAsync(GeometryBuilder.Build(p).Model!, s, Directory.CreateTempSubdirectory().FullName, null, default);
        Assert.InRange(TemplateModel.Measure(output.Results, -10).hz, lo, hi);
    }
}
