/*
 * UpdateChecker.IsNewer rules: numeric (not textual) comparison, an optional v prefix, a missing
 * part counting as zero, and anything unparseable never counting as an update.
 */
using SimNest.Core.Update;
using Xunit;

namespace SimNest.Tests;

public class UpdateCheckerTests
{
    [Theory]
    [InlineData("1.9.9", "1.10.0", true)]
    [InlineData("1.10.0", "1.9.9", false)]
    [InlineData("1.2.0", "1.2.0", false)]
    [InlineData("v1.2", "V1.2.1", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("1.2.0", "latest", false)]
    [InlineData("", "1.0.0", false)]
    public void IsNewerComparesVersionsNumerically(string current, string candidate, bool newer)
    {
        Assert.Equal(newer, UpdateChecker.IsNewer(current, candidate));
    }
}
