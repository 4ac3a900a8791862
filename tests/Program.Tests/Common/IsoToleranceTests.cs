using Eldatix.Mitedor.Common.IsoTolerance;

namespace Program.Tests.Common;

public class IsoToleranceTests
{
    [Theory]
    [InlineData(25, "H", 7, 0.021, 0)]
    [InlineData(25, "g", 6, -0.007, -0.020)]
    [InlineData(10, "h", 6, 0, -0.009)]
    [InlineData(50, "f", 7, -0.025, -0.050)]
    [InlineData(100, "P", 7, -0.024, -0.059)] // ES = -ei + Δ
    [InlineData(100, "P", 8, -0.037, -0.091)] // ES = -ei above IT7
    [InlineData(2, "K", 7, 0, -0.010)]        // no Δ up to 3 mm
    [InlineData(300, "M", 6, -0.009, -0.041)] // the standard's special case
    [InlineData(25, "JS", 7, 0.0105, -0.0105)]
    public void FitsGiveTheLimitsOfIso286(double diameter, string deviation, int itGrade, double upper, double lower)
    {
        Assert.True(IsoTolerance.TryGetTolerances(diameter, deviation, itGrade, out var tolerance));
        Assert.Equal(upper, tolerance.Upper, 6);
        Assert.Equal(lower, tolerance.Lower, 6);
    }

    [Fact]
    public void ClassesAndGradesFollowTheClassTables()
    {
        Assert.True(IsoTolerance.TryGetHoleDeviationsPrimary(25, out var primary));
        Assert.Equal(IsoTolerance.PrimaryClassesHoles.Keys, primary);
        Assert.True(IsoTolerance.TryGetItGrades(25, "H", out var grades));
        Assert.Equal(new[] { 6, 7, 8, 9, 10, 11 }, grades);
        Assert.False(IsoTolerance.TryGetItGrades(20, "t", out _)); // t is defined from 24 mm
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
