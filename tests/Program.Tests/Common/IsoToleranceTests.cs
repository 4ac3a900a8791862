using Eldatix.Mitedor.Common.IsoTolerance;

namespace Program.Tests.Common;

public class IsoToleranceTests
{
    [Fact]
    public void ClassesGradesAndLimitsFollowTheTables()
    {
        // As the N-pass setup offers them: the hole classes of a diameter, the IT grades of a class, the limits of a fit
        Assert.True(IsoTolerance.TryGetHoleDeviationsPrimary(25, out var primary));
        Assert.Equal(IsoTolerance.PrimaryClassesHoles.Keys, primary);
        Assert.True(IsoTolerance.TryGetItGrades(25, "H", out var grades));
        Assert.Equal(new[] { 6, 7, 8, 9, 10, 11 }, grades);
        Assert.True(IsoTolerance.TryGetTolerances(25, "H", 7, out var tolerance));
        Assert.Equal(0.021, tolerance.Upper, 6);
        Assert.Equal(0, tolerance.Lower, 6);
    }

    [Fact]
    public void DiameterOutsideTheTableFails()
    {
        Assert.False(IsoTolerance.TryGetDiameterKey(600, out var key));
        Assert.Equal(500, key);
        Assert.False(IsoTolerance.TryGetTolerances(600, "H", 7, out var tolerance));
        Assert.Null(tolerance);
        Assert.False(IsoTolerance.TryGetHoleDeviations(600, out var deviations));
        Assert.Empty(deviations);
    }
}
