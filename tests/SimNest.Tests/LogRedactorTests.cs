/*
 * LogRedactor rules: registered secrets (six characters or more) are replaced in log text, and
 * MaskMsisdn keeps only the ends of a number of seven digits or more and masks shorter ones fully.
 */
using SimNest.Core.Logging;
using Xunit;

namespace SimNest.Tests;

public class LogRedactorTests
{
    [Fact]
    public void StripReplacesRegisteredSecretsButIgnoresShortOnes()
    {
        LogRedactor.RegisterSecret("k3y-7f0c9e");
        LogRedactor.RegisterSecret("q9z1");

        Assert.Equal("auth k=[redacted] x q9z1 [redacted]",
            LogRedactor.Strip("auth k=k3y-7f0c9e x q9z1 k3y-7f0c9e"));
    }

    [Theory]
    [InlineData("", "")]
    [InlineData(" 123456 ", "******")]
    [InlineData("+86 1380013", "+86******13")]
    public void MaskMsisdnKeepsEndsOnlyFromSevenDigits(string value, string masked)
    {
        Assert.Equal(masked, LogRedactor.MaskMsisdn(value));
    }
}
