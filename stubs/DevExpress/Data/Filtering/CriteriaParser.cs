// Part of the DevExpress stand-in (no public DevExpress counterpart): the parser behind DevExpress.Data.Filtering.CriteriaOperator.Parse.
using System.Globalization;

namespace DevExpress.Data.Filtering;

internal class CriteriaParser
{
    readonly string text;
    readonly object[] parameters;
    int pos, paramIndex;

    public CriteriaParser(string text, object[] parameters) { this.text = text; this.parameters = parameters ?? Array.Empty<object>(); }

    public CriteriaOperator ParseAll()
    {
        var result = ParseOr();
        SkipWs();
        if (pos < text.Length) throw Error("Unexpected '" + text[pos] + "'");
        return result;
    }

    Exception Error(string message) => new CriteriaParserException(message + " at position " + pos + " in criteria: " + text);

    void SkipWs() { while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++; }

    bool Peek(string s)
    {
        SkipWs();
        return string.Compare(text, pos, s, 0, s.Length, StringComparison.Ordinal) == 0;
    }

    bool Accept(string s) { if (Peek(s)) { pos += s.Length; return true; } return false; }

    bool AcceptWord(string word)
    {
        SkipWs();
        if (string.Compare(text, pos, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
        int end = pos + word.Length;
        if (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) return false;
        pos = end;
        return true;
    }

    void Expect(string s) { if (!Accept(s)) throw Error("Expected '" + s + "'"); }

    CriteriaOperator ParseOr()
    {
        var left = ParseAnd();
        while (AcceptWord("Or") || Accept("||")) left = Group(GroupOperatorType.Or, left, ParseAnd());
        return left;
    }

    CriteriaOperator ParseAnd()
    {
        var left = ParseNot();
        while (AcceptWord("And") || Accept("&&")) left = Group(GroupOperatorType.And, left, ParseNot());
        return left;
    }

    static CriteriaOperator Group(GroupOperatorType type, CriteriaOperator left, CriteriaOperator right)
    {
        if (left is GroupOperator g && g.OperatorType == type) { g.Operands.Add(right); return g; }
        return new GroupOperator(type, left, right);
    }

    CriteriaOperator ParseNot()
    {
        if (AcceptWord("Not") || (Peek("!") && !Peek("!=") && Accept("!"))) return new UnaryOperator(UnaryOperatorType.Not, ParseNot());
        return ParseComparison();
    }

    CriteriaOperator ParseComparison()
    {
        var left = ParseAdditive();
        while (true)
        {
            if (Accept("==") || Accept("=")) left = new BinaryOperator(left, ParseAdditive(), BinaryOperatorType.Equal);
            else if (Accept("<>") || Accept("!=")) left = new BinaryOperator(left, ParseAdditive(), BinaryOperatorType.NotEqual);
            else if (Accept("<=")) left = new BinaryOperator(left, ParseAdditive(), BinaryOperatorType.LessOrEqual);
            else if (Accept(">=")) left = new BinaryOperator(left, ParseAdditive(), BinaryOperatorType.GreaterOrEqual);
            else if (Accept("<")) left = new BinaryOperator(left, ParseAdditive(), BinaryOperatorType.Less);
            else if (Accept(">")) left = new BinaryOperator(left, ParseAdditive(), BinaryOperatorType.Greater);
            else if (AcceptWord("Like")) left = new BinaryOperator(left, ParseAdditive(), BinaryOperatorType.Like);
            else if (AcceptWord("Is"))
            {
                bool not = AcceptWord("Not");
                if (!AcceptWord("Null")) throw Error("Expected 'Null'");
                CriteriaOperator isNull = new UnaryOperator(UnaryOperatorType.IsNull, left);
                left = not ? new UnaryOperator(UnaryOperatorType.Not, isNull) : isNull;
            }
            else if (AcceptWord("Between"))
            {
                Expect("(");
                var begin = ParseOr(); Expect(","); var end = ParseOr(); Expect(")");
                left = new BetweenOperator(left, begin, end);
            }
            else if (AcceptWord("In"))
            {
                Expect("(");
                var items = new List<CriteriaOperator>();
                if (!Accept(")")) { do items.Add(ParseOr()); while (Accept(",")); Expect(")"); }
                left = new InOperator(left, items);
            }
            else return left;
        }
    }

    CriteriaOperator ParseAdditive()
    {
        var left = ParseMultiplicative();
        while (true)
        {
            if (Accept("+")) left = new BinaryOperator(left, ParseMultiplicative(), BinaryOperatorType.Plus);
            else if (Accept("-")) left = new BinaryOperator(left, ParseMultiplicative(), BinaryOperatorType.Minus);
            else if (Peek("||")) return left;
            else if (Accept("|")) left = new BinaryOperator(left, ParseMultiplicative(), BinaryOperatorType.BitwiseOr);
            else if (Accept("^")) left = new BinaryOperator(left, ParseMultiplicative(), BinaryOperatorType.BitwiseXor);
            else return left;
        }
    }

    CriteriaOperator ParseMultiplicative()
    {
        var left = ParseUnary();
        while (true)
        {
            if (Accept("*")) left = new BinaryOperator(left, ParseUnary(), BinaryOperatorType.Multiply);
            else if (Accept("/")) left = new BinaryOperator(left, ParseUnary(), BinaryOperatorType.Divide);
            else if (Accept("%")) left = new BinaryOperator(left, ParseUnary(), BinaryOperatorType.Modulo);
            else if (Peek("&&")) return left;
            else if (Accept("&")) left = new BinaryOperator(left, ParseUnary(), BinaryOperatorType.BitwiseAnd);
            else return left;
        }
    }

    CriteriaOperator ParseUnary()
    {
        if (Accept("-")) return new UnaryOperator(UnaryOperatorType.Minus, ParseUnary());
        if (Accept("+")) return new UnaryOperator(UnaryOperatorType.Plus, ParseUnary());
        if (Accept("~")) return new UnaryOperator(UnaryOperatorType.BitwiseNot, ParseUnary());
        return ParsePostfix(ParsePrimary());
    }

    CriteriaOperator ParsePostfix(CriteriaOperator operand)
    {
        while (operand is OperandProperty property && (Peek("[") || Peek(".")))
        {
            CriteriaOperator condition = null;
            if (Accept("[")) { condition = Peek("]") ? null : ParseOr(); Expect("]"); }
            if (!Accept(".")) return new AggregateOperand(property, null, Aggregate.Exists, condition);
            operand = ParseAggregate(property, condition);
        }
        return operand;
    }

    CriteriaOperator ParseAggregate(OperandProperty collection, CriteriaOperator condition)
    {
        string name = ReadIdentifier();
        if (name == null) throw Error("Expected aggregate name");
        var args = new List<CriteriaOperator>();
        if (Accept("(")) { if (!Accept(")")) { do args.Add(ParseOr()); while (Accept(",")); Expect(")"); } }
        var result = new AggregateOperand(collection, args.FirstOrDefault(), Aggregate.Custom, condition);
        if (Enum.TryParse(name, true, out Aggregate type) && type != Aggregate.Custom) result.AggregateType = type;
        else result.CustomAggregateName = name;
        return result;
    }

    string ReadIdentifier()
    {
        SkipWs();
        int start = pos;
        while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_')) pos++;
        return pos > start ? text.Substring(start, pos - start) : null;
    }

    /// <summary>
    /// Unlike DevExpress's parser, this one reads no {...} Guid literal and no 'x'c char literal. A
    /// '{' throws here as an unexpected character. The c left after a quoted string is never
    /// consumed, so the parse throws there too.
    /// </summary>
    CriteriaOperator ParsePrimary()
    {
        SkipWs();
        if (pos >= text.Length) throw Error("Unexpected end");
        char c = text[pos];
        if (c == '(') { pos++; var inner = ParseOr(); Expect(")"); return inner; }
        if (c == '[')
        {
            int end = text.IndexOf(']', pos + 1);
            if (end < 0) throw Error("Unclosed '['");
            string name = text.Substring(pos + 1, end - pos - 1);
            pos = end + 1;
            return new OperandProperty(name);
        }
        if (c == '\'')
        {
            var sb = new System.Text.StringBuilder();
            pos++;
            while (true)
            {
                if (pos >= text.Length) throw Error("Unclosed string");
                if (text[pos] == '\'') { if (pos + 1 < text.Length && text[pos + 1] == '\'') { sb.Append('\''); pos += 2; continue; } pos++; break; }
                sb.Append(text[pos++]);
            }
            return new OperandValue(sb.ToString());
        }
        if (c == '#')
        {
            int end = text.IndexOf('#', pos + 1);
            if (end < 0) throw Error("Unclosed date");
            string s = text.Substring(pos + 1, end - pos - 1);
            pos = end + 1;
            return new OperandValue(DateTime.Parse(s, CultureInfo.InvariantCulture));
        }
        if (c == '?')
        {
            pos++;
            string name = ReadIdentifier();
            if (name == null) return new OperandParameter(null, paramIndex < parameters.Length ? parameters[paramIndex++] : null);
            return new OperandParameter(name);
        }
        if (char.IsDigit(c) || (c == '.' && pos + 1 < text.Length && char.IsDigit(text[pos + 1])))
        {
            int start = pos;
            while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.')) pos++;
            string num = text.Substring(start, pos - start);
            char suffix = pos < text.Length ? char.ToLowerInvariant(text[pos]) : '\0';
            if (suffix == 'm') { pos++; return new OperandValue(decimal.Parse(num, CultureInfo.InvariantCulture)); }
            if (suffix == 'f') { pos++; return new OperandValue(float.Parse(num, CultureInfo.InvariantCulture)); }
            if (suffix == 'l') { pos++; return new OperandValue(long.Parse(num, CultureInfo.InvariantCulture)); }
            if (num.Contains('.')) return new OperandValue(double.Parse(num, CultureInfo.InvariantCulture));
            return int.TryParse(num, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? new OperandValue(i) : new OperandValue(long.Parse(num, CultureInfo.InvariantCulture));
        }
        string ident = ReadIdentifier();
        if (ident == null) throw Error("Unexpected '" + c + "'");
        if (ident.Equals("True", StringComparison.OrdinalIgnoreCase)) return new OperandValue(true);
        if (ident.Equals("False", StringComparison.OrdinalIgnoreCase)) return new OperandValue(false);
        if (ident.Equals("Null", StringComparison.OrdinalIgnoreCase)) return new OperandValue(null);
        if (Accept("("))
        {
            var args = new List<CriteriaOperator>();
            if (!Accept(")")) { do args.Add(ParseOr()); while (Accept(",")); Expect(")"); }
            if (Enum.TryParse(ident, true, out FunctionOperatorType type) && type != FunctionOperatorType.Custom && type != FunctionOperatorType.CustomNonDeterministic && type != FunctionOperatorType.None)
                return new FunctionOperator(type, args.ToArray());
            if (Enum.TryParse(ident, true, out Aggregate agg) && agg != Aggregate.Custom)
                return new AggregateOperand(null, args.FirstOrDefault(), agg, null);
            return new FunctionOperator(FunctionOperatorType.Custom, new CriteriaOperator[] { new OperandValue(ident) }.Concat(args).ToArray());
        }
        return new OperandProperty(ident);
    }
}
