/*
 * Checks that FixedDecimal parses number text exactly: trailing zeros drop, exponents are applied
 * (1.5e2 gives 150), and non-numbers or doubled points are refused.
 */
using SeldeVel.Shared.Challenges;

namespace SeldeVel.Tests;

public sealed class FixedDecimalTests
{
    [Fact]
    public void NumberTextKeepsTheDecimalExactlyAndRefusesWhatIsNotANumber()
    {
        Assert.True(FixedDecimal.TryParseNumberText("-12.3450", out var value));
        Assert.Equal("-12.345", value.ToPlainString());
        Assert.True(FixedDecimal.TryParseNumberText("1.5e2", out var scaled));
        Assert.Equal("150", scaled.ToPlainString());
        Assert.False(FixedDecimal.TryParseNumberText("abc", out _));
        Assert.False(FixedDecimal.TryParseNumberText("1.2.3", out _));
    }
}
