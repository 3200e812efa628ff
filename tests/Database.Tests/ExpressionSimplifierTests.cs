using elvezo.Database;

namespace Database.Tests;

public class ExpressionSimplifierTests
{
    [Fact]
    public void AnExpressionFalseForEveryRowSimplifiesToZero()
    {
        // "a a'" holds on no row of the truth table, as "a + a'" holds on every row ("1").
        Assert.Equal("0", ExpressionSimplifier.DoSimplify("aa'", 1));
        Assert.Equal("1", ExpressionSimplifier.DoSimplify("a + a'", 1));
    }
}
