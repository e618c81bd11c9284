/*
 * Checks that the matrix built from tilt, roll and yaw turns a vector the same way
 * RoomCoverage.FromAntenna does, and that Angles reads those angles back. It also checks turning
 * about a board axis and blending two matrices.
 */
using AntennaCore.OpenEms;

namespace AntennaDesigner.Tests;

public class RoomOrientationTests
{
    [Fact]
    public void MatrixTurnsAsTheCoverageDoesAndReadsBack()
    {
        var m = RoomOrientation.Matrix(30, 20, 50);
        var (x, y, z) = RoomCoverage.FromAntenna(new RoomSetup { TiltDeg = 30, RollDeg = 20, YawDeg = 50 }, 0.3, -0.5, 0.8);
        // The comparer accepts differences under 1e-9 per component, because the two paths reach
        // the same vector through different floating-point steps.
        Assert.Equal(new[] { x, y, z }, RoomOrientation.Apply(m, [0.3, -0.5, 0.8]), (a, b) => Math.Abs(a - b) < 1e-9);

        var back = RoomOrientation.Angles(m, 50);
        Assert.Equal((30.0, 20.0, 50.0), (Math.Round(back.Tilt, 6), Math.Round(back.Roll, 6), Math.Round(back.Yaw, 6)));
        // Upright (tilt 90) the roll and yaw turn about the same axis: the yaw hint is kept.
        var upright = RoomOrientation.Angles(RoomOrientation.Matrix(90, 10, 40), 40);
        Assert.Equal((90.0, 10.0, 40.0), (Math.Round(upright.Tilt, 6), Math.Round(upright.Roll, 6), upright.Yaw));

        var (ax, ay, az) = RoomOrientation.AnglesXyz(RoomOrientation.TurnAboutBoardAxis(RoomOrientation.Matrix(0, 0, 0), 0, 15));
        Assert.Equal((15.0, 0.0, 0.0), (Math.Round(ax, 6), Math.Round(ay, 6) + 0, Math.Round(az, 6) + 0));

        var half = RoomOrientation.Blend(RoomOrientation.Matrix(0, 0, 0), RoomOrientation.Matrix(0, 0, 90), 0.5);
        // Blending yaw 0 and yaw 90 at weight 0.5 must give yaw 45, checked to six decimals.
        Assert.Equal(45, RoomOrientation.Angles(half, 0).Yaw, 6);
    }
}
