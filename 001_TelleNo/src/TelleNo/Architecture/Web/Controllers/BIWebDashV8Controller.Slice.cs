/*
 * Turns a text expression into a tree of nodes and evaluates that tree against an
 * IExpressionContextV8, which supplies field values, parameters and aggregate results. ParserV8 is
 * a recursive-descent parser whose methods nest by precedence: Or, And, comparison, additive,
 * multiplicative, unary, primary. Each level calls the next tighter one and loops over its own
 * operators, so chains such as a - b - c group to the left. Node classes share conversion helpers
 * that map loose values to numbers, text and booleans, so arithmetic, comparison and function
 * calls stay forgiving about types. The slice classes are plain containers of fields and rows
 * keyed by text.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers;

public sealed class DashboardSliceResultV8
{
    public string Item { get; set; } = string.Empty;
    public int SourceRows { get; set; }
    public List<DashboardSliceFieldV8> Dimensions { get; set; } = new();
    public List<DashboardSliceFieldV8> Measures { get; set; } = new();
    /// <summary>
    /// Rows has no setter, so it is filled by adding to the list created here.
    /// </summary>
    public List<DashboardSliceRowV8> Rows { get; } = new();
}

public sealed class DashboardSliceFieldV8
{
    public string Id { get; set; } = string.Empty;
    public string Field { get; set; } = string.Empty;
    public string Caption { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public DashboardNumericFormatV8? Format { get; set; }
    public DashboardCalculationV8? Calculation { get; set; }
}

public sealed class DashboardSliceRowV8
{
    public List<string> Key { get; set; } = new();
    /// <summary>
    /// Values has no setter either; callers append to this list.
    /// </summary>
    public List<decimal?> Values { get; } = new();
}

public static class DashboardExpressionV8
{
    /// <summary>
    /// A null expression becomes an empty string, which ParsePrimary rejects with "Expressão
    /// incompleta." because the cursor is already at the end.
    /// </summary>
    public static ExpressionNodeV8 Parse(string expression)
    {
        return new ParserV8(expression ?? string.Empty).ParseExpression();
    }

    /// <summary>
    /// Nodes hold only readonly state, so one parsed tree can be evaluated many times against
    /// different contexts.
    /// </summary>
    public static object? Evaluate(ExpressionNodeV8 node, IExpressionContextV8 context)
    {
        return node.Evaluate(context);
    }

    /// <summary>
    /// _position is a cursor that every Parse and Match method advances past what it consumes, and
    /// it is never reset, so each instance parses one expression once.
    /// </summary>
    private sealed class ParserV8
    {
        private readonly string _text;
        private int _position;

        public ParserV8(string text)
        {
            _text = text;
        }

        /// <summary>
        /// After the grammar stops, any leftover text is an error: for "1 2" the parser reads 1 and
        /// then fails on "2".
        /// </summary>
        public ExpressionNodeV8 ParseExpression()
        {
            var node = ParseOr();
            SkipWhitespace();
            if (_position < _text.Length)
                throw new FormatException($"Trecho não reconhecido em '{_text.Substring(_position)}'.");
            return node;
        }

        /// <summary>
        /// Or binds loosest; "a Or b Or c" becomes Or(Or(a, b), c), and "||" builds the same node
        /// as the word.
        /// </summary>
        private ExpressionNodeV8 ParseOr()
        {
            var left = ParseAnd();
            while (MatchWord("Or") || MatchSymbol("||"))
                left = new BinaryNodeV8("Or", left, ParseAnd());
            return left;
        }

        private ExpressionNodeV8 ParseAnd()
        {
            var left = ParseComparison();
            while (MatchWord("And") || MatchSymbol("&&"))
                left = new BinaryNodeV8("And", left, ParseComparison());
            return left;
        }

        /// <summary>
        /// Two-character symbols are tried before "&gt;", "&lt;" and "=" so that "&gt;=" is not
        /// split into "&gt;" followed by "=". "!=" is stored as "&lt;&gt;" and "==" as "=". Chained
        /// comparisons are allowed: "a &lt; b &lt; c" compares the boolean from a &lt; b, read as 1
        /// or 0, with c.
        /// </summary>
        private ExpressionNodeV8 ParseComparison()
        {
            var left = ParseAdditive();
            while (true)
            {
                var op =
                    MatchSymbol("<>") ? "<>" :
                    MatchSymbol("!=") ? "<>" :
                    MatchSymbol(">=") ? ">=" :
                    MatchSymbol("<=") ? "<=" :
                    MatchSymbol("==") ? "=" :
                    MatchSymbol(">") ? ">" :
                    MatchSymbol("<") ? "<" :
                    MatchSymbol("=") ? "=" : null;
                if (op == null) return left;
                left = new BinaryNodeV8(op, left, ParseAdditive());
            }
        }

        /// <summary>
        /// "-" here is only the binary form; a minus with nothing on its left is caught first by
        /// ParseUnary, so "a - -b" parses.
        /// </summary>
        private ExpressionNodeV8 ParseAdditive()
        {
            var left = ParseMultiplicative();
            while (true)
            {
                if (MatchSymbol("+"))
                    left = new BinaryNodeV8("+", left, ParseMultiplicative());
                else if (MatchSymbol("-"))
                    left = new BinaryNodeV8("-", left, ParseMultiplicative());
                else
                    break;
            }
            return left;
        }

        private ExpressionNodeV8 ParseMultiplicative()
        {
            var left = ParseUnary();
            while (true)
            {
                if (MatchSymbol("*"))
                    left = new BinaryNodeV8("*", left, ParseUnary());
                else if (MatchSymbol("/"))
                    left = new BinaryNodeV8("/", left, ParseUnary());
                else if (MatchSymbol("%"))
                    left = new BinaryNodeV8("%", left, ParseUnary());
                else
                    break;
            }
            return left;
        }

        /// <summary>
        /// Both prefixes recurse, so "--5" and "Not Not x" nest. Unary minus binds tighter than
        /// "*": "-2 * 3" is (-2) * 3.
        /// </summary>
        private ExpressionNodeV8 ParseUnary()
        {
            SkipWhitespace();
            if (MatchSymbol("-")) return new UnaryNodeV8("-", ParseUnary());
            if (MatchWord("Not")) return new UnaryNodeV8("Not", ParseUnary());
            return ParsePrimary();
        }

        private ExpressionNodeV8 ParsePrimary()
        {
            SkipWhitespace();
            if (_position >= _text.Length) throw new FormatException("Expressão incompleta.");
            var current = _text[_position];
            if (current == '(')
            {
                _position++;
                var inner = ParseOr();
                Expect(')');
                return inner;
            }
            // Brackets let a field name contain spaces or symbols.
            if (current == '[') return ParseField();
            if (current == '?') return ParseParameter();
            if (current == '\'' || current == '"') return ParseString(current);
            if (char.IsDigit(current) || current == '.') return ParseNumber();
            if (char.IsLetter(current) || current == '_') return ParseIdentifier();
            throw new FormatException($"Caractere inesperado '{current}'.");
        }

        private ExpressionNodeV8 ParseField()
        {
            // Everything up to the first ']' is taken verbatim; there is no escape for ']' inside
            // a name.
            var end = _text.IndexOf(']', _position + 1);
            if (end < 0) throw new FormatException("Campo sem fechamento ']'.");
            var field = _text.Substring(_position + 1, end - _position - 1);
            _position = end + 1;
            return new FieldNodeV8(field);
        }

        /// <summary>
        /// The name is the run of letters, digits and underscores after '?'; a lone "?" yields an
        /// empty name.
        /// </summary>
        private ExpressionNodeV8 ParseParameter()
        {
            _position++;
            var start = _position;
            while (_position < _text.Length && (char.IsLetterOrDigit(_text[_position]) || _text[_position] == '_'))
                _position++;
            return new ParameterNodeV8(_text.Substring(start, _position - start));
        }

        /// <summary>
        /// A doubled quote inside the string stands for one quote: 'it''s' gives it's. The closing
        /// quote must match the opening one, so "a'b" keeps the single quote as text.
        /// </summary>
        private ExpressionNodeV8 ParseString(char quote)
        {
            _position++;
            var value = new StringBuilder();
            while (_position < _text.Length)
            {
                var current = _text[_position];
                if (current == quote)
                {
                    if (_position + 1 < _text.Length && _text[_position + 1] == quote)
                    {
                        value.Append(quote);
                        _position += 2;
                    }
                    else
                    {
                        _position++;
                        return new ConstantNodeV8(value.ToString());
                    }
                }
                else
                {
                    value.Append(current);
                    _position++;
                }
            }
            throw new FormatException("Texto sem aspas de fechamento.");
        }

        /// <summary>
        /// Digits and dots are consumed together, so "1.2.3" is read whole and then rejected by
        /// TryParse. A leading dot is allowed: ".5" gives 0.5. The sign is never part of the
        /// literal.
        /// </summary>
        private ExpressionNodeV8 ParseNumber()
        {
            var start = _position;
            while (_position < _text.Length && (char.IsDigit(_text[_position]) || _text[_position] == '.'))
                _position++;
            var raw = _text.Substring(start, _position - start);
            if (!decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
                throw new FormatException($"Número inválido '{raw}'.");
            return new ConstantNodeV8(value);
        }

        /// <summary>
        /// A name followed by '(' is a call, and whitespace may come before the parenthesis.
        /// Aggregate names keep only their first argument and build an AggregateNodeV8; any other
        /// name builds a FunctionNodeV8 whose name is checked only when it is evaluated. A bare
        /// name is true, false or null in any casing, and otherwise a field, so Price and [Price]
        /// read the same field.
        /// </summary>
        private ExpressionNodeV8 ParseIdentifier()
        {
            var start = _position;
            while (_position < _text.Length && (char.IsLetterOrDigit(_text[_position]) || _text[_position] == '_'))
                _position++;
            var name = _text.Substring(start, _position - start);
            SkipWhitespace();
            if (_position < _text.Length && _text[_position] == '(')
            {
                _position++;
                var arguments = new List<ExpressionNodeV8>();
                SkipWhitespace();
                if (_position < _text.Length && _text[_position] == ')')
                {
                    _position++;
                }
                else
                {
                    do
                    {
                        arguments.Add(ParseOr());
                        SkipWhitespace();
                    } while (MatchSymbol(","));
                    Expect(')');
                }
                return FunctionNodeV8.IsAggregate(name)
                    ? new AggregateNodeV8(name, arguments.FirstOrDefault()!)
                    : new FunctionNodeV8(name, arguments);
            }
            return name.ToLowerInvariant() switch
            {
                "true" => new ConstantNodeV8(true),
                "false" => new ConstantNodeV8(false),
                "null" => new ConstantNodeV8(null),
                _ => new FieldNodeV8(name)
            };
        }

        private void Expect(char character)
        {
            SkipWhitespace();
            if (_position >= _text.Length || _text[_position] != character)
                throw new FormatException($"Esperado '{character}'.");
            _position++;
        }

        private void SkipWhitespace()
        {
            while (_position < _text.Length && char.IsWhiteSpace(_text[_position])) _position++;
        }

        /// <summary>
        /// Whitespace is skipped even when the match fails; that is harmless because every later
        /// step skips it too. The comparison is exact and case-sensitive.
        /// </summary>
        private bool MatchSymbol(string symbol)
        {
            SkipWhitespace();
            if (_position + symbol.Length > _text.Length) return false;
            if (_text.Substring(_position, symbol.Length) != symbol) return false;
            _position += symbol.Length;
            return true;
        }

        /// <summary>
        /// Keywords match in any casing, so and, AND and And are the same.
        /// </summary>
        private bool MatchWord(string word)
        {
            SkipWhitespace();
            if (_position + word.Length > _text.Length) return false;
            if (!string.Equals(_text.Substring(_position, word.Length), word, StringComparison.OrdinalIgnoreCase)) return false;
            var end = _position + word.Length;
            // The word must end at a boundary, so "Order" or "Andrew" is not read as Or or And
            // followed by the rest of the name.
            if (end < _text.Length && (char.IsLetterOrDigit(_text[end]) || _text[end] == '_')) return false;
            _position = end;
            return true;
        }
    }
}

/// <summary>
/// ContainsAggregate is false for leaves; composite nodes OR it over their children, so a caller
/// can tell whether an expression needs aggregate context.
/// </summary>
public abstract class ExpressionNodeV8
{
    public abstract object? Evaluate(IExpressionContextV8 context);
    public virtual bool ContainsAggregate() => false;

    /// <summary>
    /// Null and DBNull give null and booleans give 1 or 0. A DateTime is never treated as a number.
    /// Other values are formatted and parsed in the invariant culture: "12.5" gives 12.5 and "abc"
    /// gives null.
    /// </summary>
    protected static decimal? ToNumber(object? value)
    {
        if (value is null or DBNull) return null;
        if (value is decimal d) return d;
        if (value is bool b) return b ? 1 : 0;
        return value is DateTime || !decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
            ? null
            : parsed;
    }

    protected static string ToText(object? value) => value is null or DBNull ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// A value that converts to a number is true when non-zero; anything else is true when its text
    /// is non-empty. The string "0" is false, "no" is true and null is false.
    /// </summary>
    protected static bool ToBoolean(object? value)
    {
        if (value is bool b) return b;
        var number = ToNumber(value);
        return number is not null ? number.Value != 0 : !string.IsNullOrEmpty(ToText(value));
    }
}

public sealed class ConstantNodeV8 : ExpressionNodeV8
{
    private readonly object? _value;
    public ConstantNodeV8(object? value) => _value = value;
    public override object? Evaluate(IExpressionContextV8 context) => _value;
}

public sealed class FieldNodeV8 : ExpressionNodeV8
{
    public string Name { get; }
    public FieldNodeV8(string name) => Name = name;
    public override object? Evaluate(IExpressionContextV8 context) => context.GetField(Name);
}

public sealed class ParameterNodeV8 : ExpressionNodeV8
{
    public string Name { get; }
    public ParameterNodeV8(string name) => Name = name;
    public override object? Evaluate(IExpressionContextV8 context) => context.GetParameter(Name);
}

public sealed class UnaryNodeV8 : ExpressionNodeV8
{
    private readonly string _operator;
    private readonly ExpressionNodeV8 _operand;
    public UnaryNodeV8(string op, ExpressionNodeV8 operand) { _operator = op; _operand = operand; }
    public override bool ContainsAggregate() => _operand.ContainsAggregate();
    public override object? Evaluate(IExpressionContextV8 context)
    {
        var value = _operand.Evaluate(context);
        // Not uses the same truthiness as And/Or; minus on a value that is not a number yields
        // null.
        if (_operator == "Not") return !ToBoolean(value);
        var number = ToNumber(value);
        return number is null ? null : -number.Value;
    }
}

public sealed class BinaryNodeV8 : ExpressionNodeV8
{
    private readonly string _operator;
    private readonly ExpressionNodeV8 _left;
    private readonly ExpressionNodeV8 _right;

    public BinaryNodeV8(string op, ExpressionNodeV8 left, ExpressionNodeV8 right)
    {
        _operator = op; _left = left; _right = right;
    }

    public override bool ContainsAggregate() => _left.ContainsAggregate() || _right.ContainsAggregate();

    public override object? Evaluate(IExpressionContextV8 context)
    {
        // Both sides are always evaluated before the operator is chosen, so And and Or do not
        // short-circuit. Any error raised by the right side surfaces even when the left side
        // decides the result.
        var leftValue = _left.Evaluate(context); var rightValue = _right.Evaluate(context);
        switch (_operator)
        {
            case "And": return ToBoolean(leftValue) && ToBoolean(rightValue);
            case "Or": return ToBoolean(leftValue) || ToBoolean(rightValue);
        }
        var leftNumber = ToNumber(leftValue); var rightNumber = ToNumber(rightValue);
        // When either side of "+" is not numeric, both sides are concatenated as text: 1 + 'a'
        // gives "1a", and null + 2 gives the string "2".
        if (_operator == "+" && (leftNumber is null || rightNumber is null))
            return ToText(leftValue) + ToText(rightValue);
        if (_operator == "+")
            return leftNumber!.Value + rightNumber!.Value;
        if (_operator is "-" or "*" or "/" or "%")
        {
            // The other arithmetic operators propagate null, and dividing by zero or taking a
            // remainder by zero yields null instead of throwing.
            if (leftNumber is null || rightNumber is null) return null;
            return _operator switch
            {
                "-" => leftNumber.Value - rightNumber.Value,
                "*" => leftNumber.Value * rightNumber.Value,
                "/" => rightNumber.Value == 0 ? null : leftNumber.Value / rightNumber.Value,
                _ => rightNumber.Value == 0 ? null : leftNumber.Value % rightNumber.Value
            };
        }
        // Comparison tries numbers first, then two dates, then case-insensitive text in the
        // current culture. '10' > '9' is therefore numeric and true. null = null and null = '' are
        // both true, because both sides become empty text.
        int comparison = leftNumber is not null && rightNumber is not null
            ? decimal.Compare(leftNumber.Value, rightNumber.Value)
            : leftValue is DateTime leftDate && rightValue is DateTime rightDate
                ? DateTime.Compare(leftDate, rightDate)
                : string.Compare(ToText(leftValue), ToText(rightValue), StringComparison.CurrentCultureIgnoreCase);
        return _operator switch
        {
            "=" => comparison == 0,
            "<>" => comparison != 0,
            ">" => comparison > 0,
            ">=" => comparison >= 0,
            "<" => comparison < 0,
            "<=" => comparison <= 0,
            _ => throw new FormatException($"Operador '{_operator}' não suportado.")
        };
    }
}

public sealed class AggregateNodeV8 : ExpressionNodeV8
{
    public string Function { get; }
    public ExpressionNodeV8 Argument { get; }
    public AggregateNodeV8(string function, ExpressionNodeV8 argument) { Function = function; Argument = argument; }
    public override bool ContainsAggregate() => true;
    /// <summary>
    /// The argument node goes to the context unevaluated, so the context decides which rows it runs
    /// over.
    /// </summary>
    public override object? Evaluate(IExpressionContextV8 context) => context.Aggregate(Function, Argument);
}

public sealed class FunctionNodeV8 : ExpressionNodeV8
{
    /// <summary>
    /// Names in this set are made into AggregateNodeV8 at parse time, so they never reach the
    /// switch below.
    /// </summary>
    private static readonly HashSet<string> AggregatesV8 = new(StringComparer.OrdinalIgnoreCase)
    {
        "Sum", "Avg", "Average", "Count", "CountDistinct", "Median", "StdDev"
    };
    private readonly string _name;
    private readonly List<ExpressionNodeV8> _arguments;

    public FunctionNodeV8(string name, List<ExpressionNodeV8> arguments) { _name = name; _arguments = arguments; }
    public static bool IsAggregate(string name) => AggregatesV8.Contains(name);
    public override bool ContainsAggregate() => _arguments.Any(argument => argument.ContainsAggregate());

    public override object? Evaluate(IExpressionContextV8 context)
    {
        // Missing arguments read as null, and arguments are evaluated only when asked for, so iif
        // evaluates only the branch it returns.
        object? Argument(int index) => index < _arguments.Count ? _arguments[index].Evaluate(context) : null;
        switch (_name.ToLowerInvariant())
        {
            case "iif": return ToBoolean(Argument(0)) ? Argument(1) : Argument(2);
            case "isnull":
                {
                    var value = Argument(0);
                    bool isNull = value is null or DBNull;
                    // With one argument isnull returns a boolean; with two it returns the fallback
                    // when the first value is null or DBNull.
                    return _arguments.Count == 1 ? isNull : isNull ? Argument(1) : value;
                }
            case "isnullorempty": return string.IsNullOrEmpty(ToText(Argument(0)));
            case "len": return (decimal)ToText(Argument(0)).Length;
            case "concat": return string.Concat(_arguments.Select(argument => ToText(argument.Evaluate(context))));
            // Start is zero-based and negative starts become 0; length is clipped to the text.
            // substring('abcdef', 2, 10) gives start 2 and length min(10, 4) = 4, so "cdef".
            case "substring":
                {
                    var raw = ToText(Argument(0)); var startValue = ToNumber(Argument(1));
                    var start = (int)(startValue ?? 0);
                    if (start < 0) start = 0;
                    if (start >= raw.Length) return string.Empty;
                    if (_arguments.Count < 3) return raw.Substring(start);
                    var lengthValue = ToNumber(Argument(2));
                    var length = (int)(lengthValue ?? 0);
                    length = Math.Min(length, raw.Length - start);
                    return length > 0 ? raw.Substring(start, length) : string.Empty;
                }
            case "trim": return ToText(Argument(0)).Trim();
            case "upper": return ToText(Argument(0)).ToUpperInvariant();
            case "lower": return ToText(Argument(0)).ToLowerInvariant();
            case "contains": return ToText(Argument(0)).Contains(ToText(Argument(1)), StringComparison.CurrentCultureIgnoreCase);
            case "startswith": return ToText(Argument(0)).StartsWith(ToText(Argument(1)), StringComparison.CurrentCultureIgnoreCase);
            case "endswith": return ToText(Argument(0)).EndsWith(ToText(Argument(1)), StringComparison.CurrentCultureIgnoreCase);
            case "todecimal":
            case "todouble":
            case "tofloat": return ToNumber(Argument(0));
            case "tolong":
            case "toint":
                {
                    var number = ToNumber(Argument(0));
                    // Truncation goes toward zero and the result stays a decimal: toint(-2.7)
                    // gives -2.
                    return number is null ? null : Math.Truncate(number.Value);
                }
            case "tostr": return ToText(Argument(0));
            case "todatetime":
                {
                    var value = Argument(0);
                    return value is DateTime date
                        ? date
                        : DateTime.TryParse(ToText(value), CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsed)
                            ? parsed
                            : null;
                }
            case "today": return DateTime.Today;
            case "now": return DateTime.Now;
            case "addmonths": return AddV8(Argument(0), Argument(1), "months");
            case "adddays": return AddV8(Argument(0), Argument(1), "days");
            case "addyears": return AddV8(Argument(0), Argument(1), "years");
            // Date parts come back as decimals so that they compare and compute like other
            // numbers.
            case "getyear": return AsDateV8(Argument(0))?.Year is int year ? (decimal)year : null;
            case "getmonth": return AsDateV8(Argument(0))?.Month is int month ? (decimal)month : null;
            case "getday": return AsDateV8(Argument(0))?.Day is int day ? (decimal)day : null;
            case "abs":
                {
                    var number = ToNumber(Argument(0));
                    return number is null ? null : Math.Abs(number.Value);
                }
            case "round":
                {
                    var number = ToNumber(Argument(0));
                    if (number is null) return null;
                    var decimalsValue = ToNumber(Argument(1));
                    int decimals = (int)(decimalsValue ?? 0);
                    // Decimals are clamped to 0..15, so round(x, -1) rounds to whole numbers.
                    // Math.Round on decimal rounds half to even by default, so round(2.5) gives 2.
                    return Math.Round(number.Value, Math.Clamp(decimals, 0, 15));
                }
            case "max":
            case "min":
                {
                    var left = ToNumber(Argument(0)); var right = ToNumber(Argument(1));
                    // A null side is ignored: max(null, 3) gives 3, and both null gives null.
                    if (left is null) return right;
                    if (right is null) return left;
                    return _name.Equals("max", StringComparison.OrdinalIgnoreCase)
                        ? Math.Max(left.Value, right.Value)
                        : Math.Min(left.Value, right.Value);
                }
            default:
                // Unknown names parse without error and fail only here, when the node is
                // evaluated.
                throw new FormatException($"Função '{_name}' ainda não é suportada pelo motor V8.");
        }
    }

    /// <summary>
    /// Text dates are parsed with the current culture, so the same string can read differently
    /// under different cultures.
    /// </summary>
    private static DateTime? AsDateV8(object? value)
    {
        if (value is DateTime date) return date;
        return DateTime.TryParse(Convert.ToString(value, CultureInfo.CurrentCulture), CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// A fractional amount is truncated and a missing one adds nothing: adddays(d, 1.9) adds one
    /// day. Any unit other than months or years adds days.
    /// </summary>
    private static object? AddV8(object? value, object? amount, string unit)
    {
        var date = AsDateV8(value);
        if (date is null) return null;
        var quantityValue = ToNumber(amount);
        int quantity = (int)(quantityValue ?? 0);
        return unit switch
        {
            "months" => date.Value.AddMonths(quantity),
            "years" => date.Value.AddYears(quantity),
            _ => date.Value.AddDays(quantity)
        };
    }
}
