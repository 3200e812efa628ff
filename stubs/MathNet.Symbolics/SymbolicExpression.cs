// Stand-in for MathNet.Symbolics (not served here): only SymbolicExpression.Parse(text).Expand()
// and ToString(), which the catalogue's search-term simplifier calls on sums and products of
// symbols such as "(a + b) * c". Expand multiplies out into a sum of products, like terms merged:
// "(a + b) * c" gives "a*c + b*c", "a * a" gives "a^2", "a + a" gives "2*a".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MathNet.Symbolics
{
    /// <summary>
    /// Parse here only checks the text and keeps it as written, and it accepts no "-", "/" or "^".
    /// MathNet.Symbolics parses those operators as well, and builds the expression tree at once.
    /// </summary>
    public class SymbolicExpression
    {
        private readonly string _text;
        // Monomial (its symbols, sorted, repeated for powers) -> coefficient; set once expanded.
        private readonly Dictionary<string, (List<string> Symbols, long Coefficient)> _terms;

        private SymbolicExpression(string text, Dictionary<string, (List<string>, long)> terms)
        {
            _text = text;
            _terms = terms;
        }

        /// <summary>
        /// Reads symbols, whole numbers, "+", "*" and brackets; throws FormatException otherwise.
        /// </summary>
        public static SymbolicExpression Parse(string text)
        {
            new Parser(text).ParseAll();
            return new SymbolicExpression(text, null);
        }

        public SymbolicExpression Expand()
        {
            return new SymbolicExpression(_text, new Parser(_text).ParseAll());
        }

        public override string ToString()
        {
            // An expression that has not been expanded prints its input unchanged, spacing
            // included. For example, Parse("(a+b)*c").ToString() gives "(a+b)*c". The library's
            // ToString prints its own formatted form instead.
            if (_terms == null)
                return _text;
            var parts = _terms.Values.Where(t => t.Coefficient != 0)
                .OrderBy(t => string.Join("*", t.Symbols), StringComparer.Ordinal)
                .Select(FormatTerm).ToList();
            return parts.Count == 0 ? "0" : string.Join(" + ", parts);
        }

        private static string FormatTerm((List<string> Symbols, long Coefficient) term)
        {
            var factors = new List<string>();
            if (term.Coefficient != 1 || term.Symbols.Count == 0)
                factors.Add(term.Coefficient.ToString());
            foreach (var group in term.Symbols.GroupBy(s => s))
                factors.Add(group.Count() == 1 ? group.Key : group.Key + "^" + group.Count());
            return string.Join("*", factors);
        }

        private static Dictionary<string, (List<string>, long)> Single(List<string> symbols, long coefficient)
        {
            symbols.Sort(StringComparer.Ordinal);
            return new Dictionary<string, (List<string>, long)> { [string.Join("*", symbols)] = (symbols, coefficient) };
        }

        private static Dictionary<string, (List<string>, long)> Add(Dictionary<string, (List<string>, long)> a, Dictionary<string, (List<string>, long)> b)
        {
            var sum = new Dictionary<string, (List<string>, long)>(a);
            foreach (var (key, (symbols, coefficient)) in b)
                sum[key] = sum.TryGetValue(key, out var t) ? (symbols, t.Item2 + coefficient) : (symbols, coefficient);
            return sum;
        }

        private static Dictionary<string, (List<string>, long)> Multiply(Dictionary<string, (List<string>, long)> a, Dictionary<string, (List<string>, long)> b)
        {
            var product = new Dictionary<string, (List<string>, long)>();
            foreach (var (symbolsA, coefficientA) in a.Values)
                foreach (var (symbolsB, coefficientB) in b.Values)
                    product = Add(product, Single(symbolsA.Concat(symbolsB).ToList(), coefficientA * coefficientB));
            return product;
        }

        private class Parser
        {
            private readonly string _text;
            private int _pos;

            public Parser(string text)
            {
                _text = text ?? throw new ArgumentNullException(nameof(text));
            }

            public Dictionary<string, (List<string>, long)> ParseAll()
            {
                var result = ParseSum();
                SkipSpaces();
                if (_pos < _text.Length)
                    throw new FormatException($"Unexpected '{_text[_pos]}' at {_pos} in \"{_text}\"");
                return result;
            }

            private Dictionary<string, (List<string>, long)> ParseSum()
            {
                var result = ParseProduct();
                while (Accept('+'))
                    result = Add(result, ParseProduct());
                return result;
            }

            private Dictionary<string, (List<string>, long)> ParseProduct()
            {
                var result = ParseFactor();
                while (Accept('*'))
                    result = Multiply(result, ParseFactor());
                return result;
            }

            private Dictionary<string, (List<string>, long)> ParseFactor()
            {
                if (Accept('('))
                {
                    var inner = ParseSum();
                    if (!Accept(')'))
                        throw new FormatException($"Missing ')' in \"{_text}\"");
                    return inner;
                }
                SkipSpaces();
                var token = new StringBuilder();
                while (_pos < _text.Length && !char.IsWhiteSpace(_text[_pos]) && "+*()".IndexOf(_text[_pos]) < 0)
                    token.Append(_text[_pos++]);
                if (token.Length == 0)
                    throw new FormatException($"Missing operand at {_pos} in \"{_text}\"");
                var name = token.ToString();
                return long.TryParse(name, out var number)
                    ? Single(new List<string>(), number)
                    : Single(new List<string> { name }, 1);
            }

            private bool Accept(char c)
            {
                SkipSpaces();
                if (_pos < _text.Length && _text[_pos] == c)
                {
                    _pos++;
                    return true;
                }
                return false;
            }

            private void SkipSpaces()
            {
                while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos]))
                    _pos++;
            }
        }
    }
}
