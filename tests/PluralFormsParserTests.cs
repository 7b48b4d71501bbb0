/*
 * Checks PluralFormsParser through TryParse and Parse. The tests cover accepted headers,
 * precedence and associativity, out-of-range results, negative counts, division by zero and
 * nesting depth. A rejected header must make TryParse return false with a zero count and a null
 * rule, and must make Parse return null.
 */
using Xunit;

namespace OrchardCore.Localization.PortableObject.Tests;

public class PluralFormsParserTests
{
    [Fact]
    public void ParsesThreeFormHeader()
    {
        // Traced: 22 has n%10 == 2 and n%100 == 22 >= 20, so it gets form 1; 12 has n%10 == 2 but
        // n%100 == 12, which fails both bounds, so it gets form 2.
        const string header = "nplurals=3; plural=n==1 ? 0 : n%10>=2 && n%10<=4 && (n%100<10 || n%100>=20) ? 1 : 2;";

        Assert.True(PluralFormsParser.TryParse(header, out var count, out var rule));
        Assert.Equal(3, count);
        Assert.Equal(0, rule(1));
        Assert.Equal(1, rule(3));
        Assert.Equal(2, rule(5));
        Assert.Equal(2, rule(12));
        Assert.Equal(1, rule(22));
        Assert.Equal(2, PluralFormsParser.Parse(header)(5));
    }

    /// <summary>
    /// Each case breaks one requirement: a part is missing, nplurals is 0, 101 or signed, there is
    /// an extra part, trailing text, uppercase N, an unclosed parenthesis, a single '=', or a
    /// number beyond the int range.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData(" ")]
    [InlineData("nplurals=2")]
    [InlineData("plural=n != 1")]
    [InlineData("nplurals=0; plural=0")]
    [InlineData("nplurals=101; plural=0")]
    [InlineData("nplurals=+2; plural=0")]
    [InlineData("nplurals=2; plural=n != 1; charset=utf-8")]
    [InlineData("nplurals=2; plural")]
    [InlineData("nplurals=2; plural=n != 1 x")]
    [InlineData("nplurals=2; plural=N != 1")]
    [InlineData("nplurals=2; plural=(n != 1")]
    [InlineData("nplurals=2; plural=n = 1")]
    [InlineData("nplurals=2; plural=99999999999999999999")]
    public void RejectsMalformedHeaders(string header)
    {
        Assert.False(PluralFormsParser.TryParse(header, out var count, out var rule));
        Assert.Equal(0, count);
        Assert.Null(rule);
        Assert.Null(PluralFormsParser.Parse(header));
    }

    [Fact]
    public void AppliesPrecedenceAndRightAssociativeTernaries()
    {
        var arithmetic = PluralFormsParser.Parse("nplurals=20; plural=10 - n - 1 + 2 * n % 3");
        // && binds tighter than ||, so the rule is n == 1 || (n == 2 && 0), and 2 yields 0.
        var logic = PluralFormsParser.Parse("nplurals=2; plural=n == 1 || n == 2 && 0");
        var ternary = PluralFormsParser.Parse("nplurals=3; plural=n == 1 ? 0 : n == 2 ? 1 : 2");
        // ! binds tighter than +, so 0 gives !0 + 1 = 2 and 4 gives 0 + 1 = 1.
        var not = PluralFormsParser.Parse("nplurals=3; plural=!n + 1");

        // 10 - 2 - 1 + ((2 * 2) % 3)
        Assert.Equal(8, arithmetic(2));
        Assert.Equal(1, logic(1));
        Assert.Equal(0, logic(2));
        Assert.Equal(new[] { 0, 1, 2 }, new[] { ternary(1), ternary(2), ternary(3) });
        Assert.Equal(2, not(0));
        Assert.Equal(1, not(4));
    }

    [Fact]
    public void FallsBackToFormZeroOutsideTheForms()
    {
        // For 3, n - 2 is 1, which is a valid form. For 4 it is 2 and for 1 it is -1, both outside
        // nplurals=2, so both fall back to 0.
        var rule = PluralFormsParser.Parse("nplurals=2; plural=n - 2");

        Assert.Equal(1, rule(3));
        Assert.Equal(0, rule(4));
        Assert.Equal(0, rule(1));
    }

    [Fact]
    public void NegativeCountTakesFormOfItsPositiveValue()
    {
        // -1 is treated as 1, so n != 1 is false and the form is 0. The test expects form 1 even
        // for int.MinValue.
        var rule = PluralFormsParser.Parse("nplurals=2; plural=n != 1");

        Assert.Equal(0, rule(-1));
        Assert.Equal(1, rule(-5));
        Assert.Equal(1, rule(int.MinValue));
    }

    [Fact]
    public void DivisionAndModuloByZeroGiveZero()
    {
        // n / 0 and n % 0 each give 0, so 7 evaluates to 0 + 0 + 1.
        var rule = PluralFormsParser.Parse("nplurals=3; plural=n / 0 + n % 0 + 1");

        Assert.Equal(1, rule(7));
    }

    [Fact]
    public void RejectsNestingPastDepthLimit()
    {
        // 63 nested parentheses parse and 64 are rejected. A chain of 65 '!' operators is also
        // rejected.
        static string Nest(int depth) => "nplurals=2; plural=" + new string('(', depth) + "n" + new string(')', depth);

        Assert.NotNull(PluralFormsParser.Parse(Nest(63)));
        Assert.Null(PluralFormsParser.Parse(Nest(64)));
        Assert.Null(PluralFormsParser.Parse("nplurals=2; plural=" + new string('!', 65) + "n"));
    }
}
