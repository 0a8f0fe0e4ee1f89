/*
 * Checks that CalculatorEngine evaluates expressions and formats the result, and that it refuses
 * leftover tokens and blank input with an error message.
 */
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Address;

public class CalculatorEngineTests
{
    [Fact]
    public void CalculatesWithPrecedenceAndFormatsBinaryTails()
    {
        // Multiplication binds first: 3 * 4 = 12, plus 2 gives 14.
        Assert.True(CalculatorEngine.TryCalculate("2 + 3 * 4", false, out var value, out _));
        Assert.Equal(14, value);
        Assert.True(CalculatorEngine.TryCalculate("0.1 + 0.2", false, out value, out _));
        // The double sum is not exactly 0.3, but Format still prints it as 0.3.
        Assert.Equal("0.3", CalculatorEngine.Format(value));
    }

    [Fact]
    public void RefusesLeftoverTextAndEmptyInput()
    {
        Assert.False(CalculatorEngine.TryCalculate("2 3", false, out _, out var error));
        Assert.NotEmpty(error);
        Assert.False(CalculatorEngine.TryCalculate("  ", false, out _, out error));
        Assert.Contains("1,024", error);
    }
}
