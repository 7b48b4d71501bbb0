/*
 * Turns a gettext Plural-Forms header into a delegate that maps a count to a plural-form index.
 * TryParse splits the header on semicolons, collects the nplurals and plural values, checks the
 * count, then passes the expression text to ExpressionParser. ExpressionParser builds the
 * expression directly into nested Func<long, long> closures, one per operator, so the result is
 * built once and then run on each call. Its grammar methods share one parse position and depth
 * counter, which only TryConsume, SkipWhitespace and ParsePrimary advance, and each returns null
 * on failure so that callers pass the failure up. The final rule sends any index outside
 * 0..count-1 to 0.
 */
using System;
using System.Globalization;

namespace OrchardCore.Localization.PortableObject;

// Parses Plural-Forms headers per the GNU gettext grammar. The expression
// is recursive-descent over only the operators gettext permits: ternary,
// ||, &&, equality, relational, additive, multiplicative and unary NOT.
// Parenthesized groups may nest, so recursion is capped at MaxDepth.
public static class PluralFormsParser
{
    /// <summary>
    /// Upper bound on nplurals, so "nplurals=101" makes TryParse return false.
    /// </summary>
    private const int MaxPluralCount = 100;
    /// <summary>
    /// Longer expression text is rejected before any parsing, which bounds the work done per
    /// header.
    /// </summary>
    private const int MaxExpressionLength = 1024;
    /// <summary>
    /// _depth rises on each ParseTernary call, so on each parenthesized group, and on each '!';
    /// going past this returns null instead of recursing deeper.
    /// </summary>
    private const int MaxDepth = 64;

    /// <summary>
    /// Parses a given plural forms string and returns a corresponding rule delegate.
    /// </summary>
    /// <param name="pluralForms">Plural forms string in form 'nplurals=2; plural=n != 1;'</param>
    /// <returns>Rule delegate or null if something goes wrong.</returns>
    public static PluralizationRuleDelegate Parse(string pluralForms)
        => TryParse(pluralForms, out _, out var rule) ? rule : null;

    /// <summary>
    /// Parses a Plural-Forms header into its plural count and rule delegate
    /// together. Returns false for malformed input, a missing, non-integer or
    /// out-of-range nplurals value, an unknown header field, or an expression
    /// outside the gettext grammar.
    /// </summary>
    public static bool TryParse(string pluralForms, out int pluralCount, out PluralizationRuleDelegate rule)
    {
        pluralCount = 0;
        rule = null;

        if (string.IsNullOrWhiteSpace(pluralForms))
        {
            return false;
        }

        string pluralCountText = null;
        string pluralExpression = null;

        // Split keeps empty segments, so the trailing ';' in "nplurals=2; plural=n != 1;" yields a
        // blank field that the check below skips.
        foreach (var field in pluralForms.Split(';'))
        {
            var separator = field.IndexOf('=');

            // A value of -1 means there is no '=', and 0 means the field has no key; both are
            // fatal unless the field is blank.
            if (separator <= 0)
            {
                if (!string.IsNullOrWhiteSpace(field))
                {
                    return false;
                }

                continue;
            }

            var key = field[..separator].Trim();
            // Only the first '=' splits the field, so "plural=n==1" keeps "n==1" whole as the
            // value.
            var value = field[(separator + 1)..].Trim();

            // Keys match case-insensitively, and a repeated key silently replaces the earlier
            // value.
            if (string.Equals(key, "nplurals", StringComparison.OrdinalIgnoreCase))
            {
                pluralCountText = value;
            }
            else if (string.Equals(key, "plural", StringComparison.OrdinalIgnoreCase))
            {
                pluralExpression = value;
            }
            else
            {
                return false;
            }
        }

        // NumberStyles.None rejects signs, decimal points and separators, so "+2" or "2.0" fails,
        // as does 0.
        if (pluralCountText == null || pluralExpression == null ||
            !int.TryParse(pluralCountText, NumberStyles.None, CultureInfo.InvariantCulture, out var count) ||
            count < 1 || count > MaxPluralCount)
        {
            return false;
        }

        var expression = ExpressionParser.Parse(pluralExpression);

        if (expression == null)
        {
            return false;
        }

        pluralCount = count;
        // The closure captures the compiled expression and the count, so parsing happens once per
        // header, not once per lookup.
        rule = (n) =>
        {
            // Negative counts use their absolute value; widening to long first keeps Math.Abs from
            // throwing for int.MinValue.
            var index = expression(Math.Abs((long)n));

            // For example, with nplurals=2 an expression that yields 5 gives index 0, not an
            // exception.
            return index < 0 || index >= count ? 0 : (int)index;
        };

        return true;
    }

    // Encapsulates the mutable parse position so the grammar methods stay
    // side-effect-free apart from advancing it. Returns null for any input
    // that is not a well-formed gettext expression.
    private sealed class ExpressionParser
    {
        private readonly string _text;
        private int _position;
        private int _depth;

        /// <summary>
        /// The constructor is private, so each instance comes from Parse and serves a single parse.
        /// </summary>
        private ExpressionParser(string text) => _text = text;

        public static Func<long, long> Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Length > MaxExpressionLength)
            {
                return null;
            }

            var parser = new ExpressionParser(text);
            var expression = parser.ParseTernary();

            // Trailing whitespace is allowed, but any other leftover text fails: in "n != 1 )" the
            // ')' is never consumed, so the result is null.
            parser.SkipWhitespace();

            return expression != null && parser._position == text.Length ? expression : null;
        }

        // ternary := or ['?' ternary ':' ternary]
        private Func<long, long> ParseTernary()
        {
            if (++_depth > MaxDepth)
            {
                return null;
            }

            var test = ParseOr();

            // With no '?' the or-expression is returned as it is, and a null from ParseOr is
            // passed up unchanged.
            if (test == null || !TryConsume("?"))
            {
                _depth--;
                return test;
            }

            // Both branches recurse into ParseTernary, so "a ? b : c ? d : e" groups as "a ? b :
            // (c ? d : e)".
            var whenTrue = ParseTernary();

            if (whenTrue == null || !TryConsume(":"))
            {
                _depth--;
                return null;
            }

            var whenFalse = ParseTernary();

            _depth--;

            // At run time only the chosen branch is evaluated.
            return whenFalse == null
                ? null
                : (n) => test(n) != 0 ? whenTrue(n) : whenFalse(n);
        }

        // or := and {'||' and}
        private Func<long, long> ParseOr()
        {
            var left = ParseAnd();

            // Each pass wraps the chain so far as the new left operand, which makes "||"
            // left-associative.
            while (left != null && TryConsume("||"))
            {
                var right = ParseAnd();

                if (right == null)
                {
                    return null;
                }

                // left is copied because the lambda captures the variable; capturing left itself
                // would make the new closure call itself forever.
                var l = left;
                // The result is normalized to 1 or 0, and right is not evaluated once the left
                // side is nonzero.
                left = (n) => l(n) != 0 || right(n) != 0 ? 1 : 0;
            }

            return left;
        }

        // and := equality {'&&' equality}
        private Func<long, long> ParseAnd()
        {
            var left = ParseEquality();

            while (left != null && TryConsume("&&"))
            {
                var right = ParseEquality();

                if (right == null)
                {
                    return null;
                }

                var l = left;
                // Like "||", this is normalized to 1 or 0 and skips right when the left side is 0.
                left = (n) => l(n) != 0 && right(n) != 0 ? 1 : 0;
            }

            return left;
        }

        // equality := relational {('==' | '!=') relational}
        private Func<long, long> ParseEquality()
        {
            var left = ParseRelational();

            while (left != null)
            {
                var l = left;

                // A lone '=' is not a token, so "n = 1" stops here and later fails the
                // end-of-input check.
                if (TryConsume("=="))
                {
                    var right = ParseRelational();
                    // A missing right operand sets left to null, which ends the loop and returns
                    // null.
                    left = right == null ? null : (n) => l(n) == right(n) ? 1 : 0;
                }
                else if (TryConsume("!="))
                {
                    var right = ParseRelational();
                    left = right == null ? null : (n) => l(n) != right(n) ? 1 : 0;
                }
                else
                {
                    break;
                }
            }

            return left;
        }

        // relational := additive {('<' | '>' | '<=' | '>=') additive}
        private Func<long, long> ParseRelational()
        {
            var left = ParseAdditive();

            while (left != null)
            {
                var l = left;

                // Two-character operators are tried first, and TryConsume also refuses '<' or '>'
                // when '=' follows, so "n<=1" is never read as "<" then "=1".
                if (TryConsume("<="))
                {
                    var right = ParseAdditive();
                    left = right == null ? null : (n) => l(n) <= right(n) ? 1 : 0;
                }
                else if (TryConsume(">="))
                {
                    var right = ParseAdditive();
                    left = right == null ? null : (n) => l(n) >= right(n) ? 1 : 0;
                }
                else if (TryConsume("<"))
                {
                    var right = ParseAdditive();
                    left = right == null ? null : (n) => l(n) < right(n) ? 1 : 0;
                }
                else if (TryConsume(">"))
                {
                    var right = ParseAdditive();
                    left = right == null ? null : (n) => l(n) > right(n) ? 1 : 0;
                }
                else
                {
                    break;
                }
            }

            return left;
        }

        // additive := multiplicative {('+' | '-') multiplicative}
        private Func<long, long> ParseAdditive()
        {
            var left = ParseMultiplicative();

            while (left != null)
            {
                var l = left;
                Func<long, long> right;

                if (TryConsume("+"))
                {
                    right = ParseMultiplicative();
                    left = right == null ? null : (n) => l(n) + right(n);
                }
                else if (TryConsume("-"))
                {
                    right = ParseMultiplicative();
                    left = right == null ? null : (n) => l(n) - right(n);
                }
                else
                {
                    break;
                }
            }

            return left;
        }

        // multiplicative := unary {('*' | '/' | '%') unary}
        private Func<long, long> ParseMultiplicative()
        {
            var left = ParseUnary();

            while (left != null)
            {
                var l = left;
                Func<long, long> right;

                // All operands are longs, so integer division truncates: n/10 for n=25 is 2.
                if (TryConsume("*"))
                {
                    right = ParseUnary();
                    left = right == null ? null : (n) => l(n) * right(n);
                }
                else if (TryConsume("/"))
                {
                    right = ParseUnary();
                    left = right == null ? null : (n) => Divide(l(n), right(n));
                }
                else if (TryConsume("%"))
                {
                    right = ParseUnary();
                    left = right == null ? null : (n) => Modulo(l(n), right(n));
                }
                else
                {
                    break;
                }
            }

            return left;
        }

        // unary := '!' unary | primary
        private Func<long, long> ParseUnary()
        {
            // TryConsume refuses "!" before '=', so "!=" can't be mistaken for a unary NOT here.
            if (TryConsume("!"))
            {
                // Each '!' recurses, so a long run of them counts against MaxDepth like nested
                // groups do.
                if (++_depth > MaxDepth)
                {
                    return null;
                }

                var operand = ParseUnary();
                _depth--;

                return operand == null ? null : (n) => operand(n) == 0 ? 1 : 0;
            }

            return ParsePrimary();
        }

        // primary := 'n' | number | '(' ternary ')'
        private Func<long, long> ParsePrimary()
        {
            SkipWhitespace();

            if (_position >= _text.Length)
            {
                return null;
            }

            var c = _text[_position];

            // Only lowercase 'n' is the variable, so "N % 10" fails to parse.
            if (c == 'n')
            {
                _position++;
                return (n) => n;
            }

            if (char.IsAsciiDigit(c))
            {
                var start = _position;

                // Digits are consumed greedily, so "10" is one literal, not two.
                while (_position < _text.Length && char.IsAsciiDigit(_text[_position]))
                {
                    _position++;
                }

                // A literal too large for long, such as twenty nines, fails here and makes the
                // whole expression fail.
                if (!long.TryParse(_text.AsSpan(start, _position - start), NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                {
                    return null;
                }

                return (_) => number;
            }

            // A group re-enters ParseTernary, which counts it toward MaxDepth and allows a full
            // ternary inside the parentheses.
            if (TryConsume("("))
            {
                var inner = ParseTernary();

                return inner == null || !TryConsume(")") ? null : inner;
            }

            return null;
        }

        private bool TryConsume(string token)
        {
            SkipWhitespace();

            // A match needs the exact token text at _position; near the end of the text a shorter
            // remainder never matches.
            if (string.CompareOrdinal(_text, _position, token, 0, token.Length) != 0)
            {
                return false;
            }

            // A single-character '!', '<' or '>' must not swallow the start of '!=', '<=' or '>='.
            if (token.Length == 1 && _position + 1 < _text.Length)
            {
                var next = _text[_position + 1];

                if ((token == "!" && next == '=') ||
                    ((token == "<" || token == ">") && next == '='))
                {
                    return false;
                }
            }

            _position += token.Length;
            return true;
        }

        private void SkipWhitespace()
        {
            // char.IsWhiteSpace also accepts tabs, newlines and other Unicode spaces.
            while (_position < _text.Length && char.IsWhiteSpace(_text[_position]))
            {
                _position++;
            }
        }

        // Division or modulo by zero, and the overflowing cases, evaluate to 0.
        private static long Divide(long left, long right)
            => right == 0 || (left == long.MinValue && right == -1) ? 0 : left / right;

        /// <summary>
        /// Any value modulo -1 is 0 in any case, and answering directly avoids the
        /// OverflowException that long.MinValue % -1 throws.
        /// </summary>
        private static long Modulo(long left, long right)
            => right == 0 || right == -1 ? 0 : left % right;
    }
}
