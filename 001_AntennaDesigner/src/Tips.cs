/*
 * Holds the designer's tooltip texts as public string constants, grouped by the window or tab they
 * describe: project fields, the stack-up, the simulation setup, the run presets and the shape
 * editor. The class has no state and no methods. Each text is a compile-time constant, so C#
 * copies its value into every place that reads it, and code in another assembly sees a change only
 * after it is rebuilt. The defaults and ranges quoted in the texts are plain literals with no link
 * to the values the editor or the simulation uses, so a changed behaviour needs its text edited
 * here as well.
 */
using System.Linq;



using System.Collections.Generic;


using System.Text.Json;




using AntennaCore;



using Avalonia;

using Avalonia.Controls;

using Avalonia.Controls.ApplicationLifetimes;

using Avalonia.Controls.Shapes;

using Avalonia.Layout;

using Avalonia.Media;

using Avalonia.Media.Imaging;

using Avalonia.Media.Immutable;

namespace AntennaDesigner;

/// <summary>Tooltips, shared between the tabs. Written in plain English for a first reader.</summary>
public static class Tips
{
    /// <summary>
    /// The simulation folder is the project name plus _sim, next to the project file. A project
    /// named patch gets the folder patch_sim.
    /// </summary>
    public const string Name        = "Project name. It also names the simulation folder (name_sim, next to the project file) and the exported footprint or library.";
    public const string Description = "Free text saved with the project. It is written into exported KiCad footprints and Eagle libraries.";

    // Project > Stack-up tab.
    public const string LayerName        = "Layer name. Shapes, feeds and vias refer to metal layers by this name.";
    /// <summary>
    /// Metal layers have zero thickness in the model. That is why Thickness below is ignored for
    /// them, and why only dielectric layers carry a thickness, εr and tanδ.
    /// </summary>
    public const string LayerKind        = "Metal: a copper sheet, modelled as a zero-thickness perfect conductor. Dielectric: a substrate layer with a thickness, εr and tanδ, cut to the Board shapes.";
    public const string Thickness        = "Dielectric thickness in mm (a number or an expression of the parameters). Not used for metal layers, which have no thickness in the model.";
    /// <summary>
    /// Resonance in the board scales roughly with 1/√εr. Going from 3.55 to 4.4 multiplies it by
    /// about √(3.55/4.4) ≈ 0.90, some 10 % lower, for a structure lying fully in the dielectric.
    /// </summary>
    public const string EpsilonR         = "Relative permittivity of the dielectric: FR-4 about 4.2 to 4.6 at 2.4 GHz, Rogers RO4003C 3.55. It sets the wavelength in the board, so it moves the resonance: a higher εr lowers the frequency.";
    public const string LossTangent      = "Loss tangent of the dielectric: FR-4 about 0.015 to 0.02, RO4003C 0.0027. It mostly lowers the efficiency and gain, and hardly moves the resonance.";
    public const string AddMetal         = "Insert a metal layer below the selected layer (at the bottom if none is selected).";
    public const string AddDielectric    = "Insert a dielectric layer below the selected layer (at the bottom if none is selected).";
    public const string LayerUp          = "Move the selected layer up the stack. The list runs from the top of the board to the bottom.";
    public const string LayerDown        = "Move the selected layer down the stack.";
    /// <summary>
    /// Removing a layer leaves its shapes, feeds and vias in place, pointing at a name that no
    /// longer exists. The text tells the user to expect errors until those items are reassigned.
    /// </summary>
    public const string LayerRemove      = "Remove the selected layer. Shapes, feeds and vias that use it then show an error until they are moved to another layer.";

    // Simulation > Setup tab.
    public const string FStart     = "Lowest frequency of the sweep, in GHz. S11, impedance and VSWR are shown from here to the stop frequency. The excitation pulse covers the band, at least ±50 % around its centre.";
    /// <summary>
    /// At 6 GHz the wavelength in vacuum is 50 mm, so λ/20 caps the largest cell at 2.5 mm. Raising
    /// the stop frequency shrinks that cap.
    /// </summary>
    public const string FStop      = "Highest frequency of the sweep, in GHz. It also sets the largest cell in the mesh (λ/20 at this frequency), so a higher stop frequency means a finer mesh and a longer run.";
    public const string Points     = "Number of frequencies in the results between start and stop (default 401). This only affects the post-processing, not the simulation time.";
    /// <summary>
    /// The λ/20 limit is taken in the dielectric, where λ is shorter by √εr. At 2.4 GHz with εr
    /// 4.4, λ ≈ 125/2.1 ≈ 60 mm, giving a cap of about 3 mm. The 0.25 mm default is then the cell
    /// that actually applies.
    /// </summary>
    public const string Fine       = "Largest cell around the antenna copper, the feeds and the vias, in mm (default 0.25). Smaller is more accurate but slower: halving it gives about 4 times the cells and twice the timesteps. Ground planes get larger, graded cells, and the cell is never larger than λ/20 in the dielectric.";
    /// <summary>
    /// The merge distance may not exceed half the fine cell. For the 0.25 mm default that cap is
    /// 0.125 mm, so the 0.05 mm default lies well inside it.
    /// </summary>
    public const string Merge      = "Mesh lines closer than this are merged into one, in mm (default 0.05, never more than half the fine cell). Very small cells force a very small time step and a long run. Lower it only when a thin gap or trace must be resolved. Feed ports are always put on a mesh line.";
    public const string Substrate  = "Mesh cells through the thickest dielectric layer (default 4). Thinner layers get proportionally fewer cells, at least 2. More cells resolve the field between trace and ground better, at the cost of run time.";
    /// <summary>
    /// With ratio 1.3, a 0.25 mm cell may grow to 0.325 mm, then to 0.4225 mm. Fast uses the larger
    /// of 1.5 and the user's ratio, so a user value of 1.8 stays 1.8.
    /// </summary>
    public const string Grading    = "How fast the cells may grow away from the antenna towards the boundary (default 1.3: each cell at most 30 % larger than its neighbour; range 1.05 to 2). A lower ratio is smoother and more accurate but adds cells. The Fast estimate uses 1.5 (or yours, when larger) and puts yours back after.";
    public const string WholeBoard = "On (Accurate): fine cells over all the copper and vias of the board, as in the versions up to 1.3.0; use it to see the whole board in the results. Off (Standard and Fast): fine cells only around the antenna, graded cells over the ground, the traces and the vias of the rest of the board. On a large imported board that is 20 to 60 times fewer cells; on the templates the resonance stays within about 1.5 % of a mesh twice as fine.";
    /// <summary>
    /// At a 2.4 GHz centre λ is about 125 mm, so automatic air is about 62 mm at λ/2 or 31 mm at
    /// λ/4. The 20 mm floor takes over above 7.5 GHz for λ/2 and above 3.75 GHz for λ/4.
    /// </summary>
    public const string Air        = "Distance from the board to the absorbing boundary, in mm. 0 is automatic: λ/2 at the centre frequency (λ/4 in Standard and Fast, but λ/2 whenever the radiation pattern is on), at least 20 mm. Too little air distorts the result: λ/4 with MUR boundaries turned a 70 Ω dipole into 52 Ω.";
    public const string Boundary   = "Absorbing boundary around the air box. PML_8, an 8-cell perfectly matched layer, absorbs well and is the default. MUR is a simpler first-order absorber that reflects more and needs a larger air margin.";
    public const string MaxSteps   = "Safety limit (default 300 000): the run stops after this many timesteps even if the energy has not yet fallen to the end criterion. A run that reaches it usually has a very high-Q structure or a feed that excites nothing.";
    /// <summary>
    /// As an energy ratio, −40 dB is 10⁻⁴ of the peak and −50 dB is 10⁻⁵. The second needs a
    /// tenfold further decay before the run stops.
    /// </summary>
    public const string End        = "The run ends when the field energy has fallen this far below its peak, in dB (default −40). −40 dB is enough for the S11 of a matched antenna. −50 dB gives cleaner curves for high-Q or badly matched antennas, but takes longer.";
    /// <summary>
    /// A value of 0 selects one thread per performance core. The quoted measurement means 8 threads
    /// took about 1/1.6 ≈ 62 % of the time that 28 threads took.
    /// </summary>
    public const string Threads    = "CPU threads openEMS uses. 0 = automatic: one per performance core. That is faster than using every thread: openEMS waits for its slowest thread at every timestep, so the efficiency cores of a hybrid CPU and the hyper-threads slow it down (on an i7-14700, 8 threads run 1.6 times faster than 28). This is why the CPU load stays well below 100 % during a run. Use fewer to keep the PC more responsive.";
    public const string FarField   = "Record the fields on a box around the antenna during the run, then compute the far field with nf2ff: gain, directivity, efficiency, the 2D cuts and the 3D pattern. It adds field recording and a post-processing step; S11 is the same either way.";
    /// <summary>
    /// A value of 0 targets the centre of the sweep, for example 2.5 GHz for a 2 to 3 GHz sweep.
    /// Fields are recorded only at the target frequency, so changing it after a run needs a new
    /// run.
    /// </summary>
    public const string FarFieldF  = "Target frequency, in GHz (0 = centre of the sweep): marked on the Smith chart, and the frequency of the radiation pattern and of the current distribution. The fields are recorded at this frequency only, so set it before running; another frequency needs a new run.";
    public const string WaveField  = "Record the electric field in the whole simulation box at the target frequency, and show where the RF goes on the 3D pattern tab (Wave): the field around the antenna over one period, animated. The file is a few tens of MB; the run takes a little longer.";
    public const string Currents   = "Record the magnetic field just above and below each copper layer at the target frequency, and show the surface current on the Current tab, in A/m for 1 V at the feed (as MATLAB's current()). It adds little to the run time.";
    /// <summary>
    /// The step applies to both θ and φ. Halving it roughly doubles the points along each angle,
    /// which is where the factor of 4 between 1° and 2° comes from.
    /// </summary>
    public const string FarFieldStep = "Angular step of the far field in θ and φ, in degrees (default 2). A smaller step gives a smoother 3D pattern, but nf2ff takes longer: 1° is 4 times the work of 2°.";

    // The run meter of the Setup tab.
    public const string Fast   = "For a first look at the VSWR: Standard, then cells another 1.5 times larger, two cells across the substrate, no radiation pattern and stop at −20 dB. Several times faster than Standard; the resonance can be a few percent away from the accurate result. Your current values are kept, and Accurate puts them back.";
    /// <summary>
    /// Starting from the defaults, this preset gives 0.4 mm fine cells, a 0.1 mm merge distance, 3
    /// substrate cells and a −30 dB end.
    /// </summary>
    public const string Quick  = "Standard, for tuning: fine cells 1.6 times larger, merge distance doubled, one cell less across the substrate, λ/4 of automatic air instead of λ/2 (λ/2 while the radiation pattern is on, which it needs), stop at −30 dB, fine cells only around the antenna; the radiation pattern stays on. On TI DN007 it runs 2.4 times faster with the resonance 0.6 % higher. Your current values are kept, and Accurate puts them back.";
    /// <summary>
    /// Names the six settings the presets control. Changing any one of them shows the setup as
    /// custom rather than as a preset.
    /// </summary>
    public const string Custom = "Your own simulation settings: a setting that the presets set (the mesh, the merge distance, the substrate cells, the grading, the fine mesh over the whole board, the end criterion) was changed. Choose a preset to put its values back.";
    /// <summary>
    /// Accurate restores the values saved before Standard or Fast when there are any. Otherwise it
    /// raises only coarser settings up to the listed defaults.
    /// </summary>
    public const string Accurate = "For the final results: puts back the values from before Standard or Fast. Without them, uses the defaults (0.25 mm fine cells, 0.05 mm merge, 4 substrate cells, λ/2 of air, −40 dB, radiation pattern on, fine mesh over the whole board) without making anything coarser.";

    // The Add a shape window.
    public const string ShapeName     = "Name of the shape, shown in error messages and in the footprint exports. Unique names make it easy to find a shape.";
    public const string ShapeOn       = "Tick to use the shape. An unticked shape is kept in the project but left out of the drawing, the simulation and the exports.";
    public const string ShapeLayer    = "Board: the outline of the board, which sets the extent of every dielectric layer. Or the name of a metal layer of the stack-up, where the shape is copper.";
    public const string ShapeKind     = "Rectangle and Circle are given by their centre. Polygon by its list of points. Meander is a trace folded back and forth: it starts at X, Y and has Folds legs of Length, Pitch apart.";
    /// <summary>
    /// Polygon corners are relative to this origin. A corner written 2, 3 with X, Y of 10, 5 lies
    /// at 12, 8.
    /// </summary>
    public const string ShapeX        = "Centre X in mm (a number or an expression of the parameters). For a Meander it is the start of the trace, on its centre line. For a Polygon it is the origin: its corners are measured from it.";
    public const string ShapeY        = "Centre Y in mm (a number or an expression of the parameters). For a Meander it is the start of the trace, on its centre line. For a Polygon it is the origin: its corners are measured from it.";
    /// <summary>
    /// A Length of −8 makes the first Meander leg run 8 mm towards negative y.
    /// </summary>
    public const string ShapeLength   = "Rectangle: size along x, in mm. Meander: length of each leg along y (negative runs down first). Not used by a Circle or a Polygon.";
    public const string ShapeWidth    = "Rectangle: size along y, in mm. Meander: width of the trace. Not used by a Circle or a Polygon.";
    /// <summary>
    /// A 10 by 4 Rectangle allows a corner radius of up to 2 mm. A Meander with Pitch 1.5 and
    /// Length 8 allows up to 0.75 mm.
    /// </summary>
    public const string ShapeRadius   = "Circle: its radius, in mm. Rectangle: the radius of its corners (0: square; at most half of the smaller of Length and Width). Meander: the radius of its corners (0: square; at most half of the smaller of Pitch and Length). Not used by a Polygon or a Milling.";
    public const string ShapeRotation = "Rotation in degrees. A Rectangle turns about its centre, a Polygon about its first point, a Meander about its start (X, Y). Not used by a Circle.";
    public const string ShapeFolds    = "Meander: number of legs of the trace (a whole number, 1 to 200).";
    /// <summary>
    /// The gap between legs is Pitch minus width. A 0.5 mm trace at a 1.2 mm pitch leaves a 0.7 mm
    /// gap.
    /// </summary>
    public const string ShapePitch    = "Meander: distance between the centre lines of two neighbouring legs, in mm. It must be larger than the trace width, or the legs touch.";
    /// <summary>
    /// Points are separated by semicolons and the two coordinates of a point by a comma, which
    /// keeps the list readable when a coordinate is an expression.
    /// </summary>
    public const string ShapePoints   = "Polygon only: the corners as \"x1, y1; x2, y2; ...\", in mm, measured from the origin (X, Y). Each coordinate can be a number or an expression of the parameters.";
}
