// Stands in for SharePoint Online's OData query engine: $filter parsing/evaluation and $orderby keys over list items.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SharePointStandIn
{
    public class SpError : Exception
    {
        public int Status;
        public string Code;

        public SpError(int status, string message, string code = "-1, Microsoft.SharePoint.SPException") : base(message)
        {
            Status = status;
            Code = code;
        }
    }

    // A resolved column: its type ("text", "number", "bool", "date", "multi") and how to read it from an item.
    public class Col
    {
        public string Name;
        public string Type;
        public Func<JObject, JToken> Get;

        public bool Numeric => Type == "number" || Type == "bool";
    }

    public static class Filter
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        class Tok
        {
            public char Kind; // '(' ')' ',' 'w' word, 's' string, 'n' number, 'd' datetime
            public string Text;
        }

        class Operand
        {
            public Col Col;
            public Tok Lit;
            public Func<JObject, bool> Fn;
        }

        class Parser
        {
            List<Tok> toks;
            int pos;
            Func<string, Col> resolve;

            public Parser(string text, Func<string, Col> resolve)
            {
                toks = Lex(text);
                this.resolve = resolve;
            }

            Tok Peek => pos < toks.Count ? toks[pos] : null;

            bool IsWord(string w) => Peek != null && Peek.Kind == 'w' && string.Equals(Peek.Text, w, StringComparison.OrdinalIgnoreCase);

            Tok Take(char kind)
            {
                if (Peek == null || Peek.Kind != kind)
                    throw new SpError(400, "The expression is not valid: expected '" + kind + "' at token " + pos + ".");
                return toks[pos++];
            }

            public Func<JObject, bool> ParseAll()
            {
                var e = ParseOr();
                if (Peek != null)
                    throw new SpError(400, "The expression is not valid: unexpected '" + Peek.Text + "'.");
                return e;
            }

            Func<JObject, bool> ParseOr()
            {
                var left = ParseAnd();
                while (IsWord("or"))
                {
                    pos++;
                    var l = left; var r = ParseAnd();
                    left = it => l(it) || r(it);
                }
                return left;
            }

            Func<JObject, bool> ParseAnd()
            {
                var left = ParseNot();
                while (IsWord("and"))
                {
                    pos++;
                    var l = left; var r = ParseNot();
                    left = it => l(it) && r(it);
                }
                return left;
            }

            Func<JObject, bool> ParseNot()
            {
                if (IsWord("not"))
                {
                    pos++;
                    var e = ParseNot();
                    return it => !e(it);
                }
                if (Peek != null && Peek.Kind == '(')
                {
                    pos++;
                    var e = ParseOr();
                    Take(')');
                    return e;
                }
                var left = ParseOperand();
                if (Peek != null && Peek.Kind == 'w' && Ops.Contains(Peek.Text.ToLowerInvariant()))
                {
                    string op = toks[pos++].Text.ToLowerInvariant();
                    return Comparison(left, op, ParseOperand());
                }
                if (left.Fn == null)
                    throw new SpError(400, "The expression is not valid: a condition is expected.");
                return left.Fn;
            }

            Operand ParseOperand()
            {
                var t = Peek ?? throw new SpError(400, "The expression is not valid: it ends too early.");
                pos++;
                if (t.Kind == 's' || t.Kind == 'n' || t.Kind == 'd')
                    return new Operand { Lit = t };
                if (t.Kind != 'w')
                    throw new SpError(400, "The expression is not valid near '" + t.Text + "'.");
                string w = t.Text.ToLowerInvariant();
                if (w == "null" || w == "true" || w == "false")
                    return new Operand { Lit = t };
                if (Peek != null && Peek.Kind == '(')
                {
                    pos++;
                    var args = new List<Operand> { ParseOperand() };
                    while (Peek != null && Peek.Kind == ',') { pos++; args.Add(ParseOperand()); }
                    Take(')');
                    return new Operand { Fn = Function(w, args) };
                }
                return new Operand { Col = resolve(t.Text) };
            }

            static Func<JObject, bool> Function(string name, List<Operand> args)
            {
                if (args.Count != 2)
                    throw new SpError(400, "The function '" + name + "' takes two arguments.");
                Func<JObject, string> a = TextOf(args[0]), b = TextOf(args[1]);
                switch (name)
                {
                    case "substringof": return it => (b(it) ?? "").IndexOf(a(it) ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
                    case "startswith": return it => (a(it) ?? "").StartsWith(b(it) ?? "", StringComparison.OrdinalIgnoreCase);
                    case "endswith": return it => (a(it) ?? "").EndsWith(b(it) ?? "", StringComparison.OrdinalIgnoreCase);
                }
                throw new SpError(400, "The function '" + name + "' is not supported.");
            }

            static Func<JObject, string> TextOf(Operand o)
            {
                if (o.Lit != null) return it => o.Lit.Text;
                if (o.Col != null) return it => Text(o.Col.Get(it));
                throw new SpError(400, "A function argument must be a column or a value.");
            }

            static Func<JObject, bool> Comparison(Operand l, string op, Operand r)
            {
                if (l.Lit != null && r.Col != null)
                {
                    var m = new Operand { Col = r.Col }; r = l; l = m;
                    op = op == "lt" ? "gt" : op == "gt" ? "lt" : op == "le" ? "ge" : op == "ge" ? "le" : op;
                }
                if (l.Col != null && r.Lit != null)
                    return it => Compare(l.Col.Type, l.Col.Get(it), r.Lit, op);
                // Column-to-column comparisons are evaluated here by testing the left column
                // against the right column's text for each item. SharePoint's $filter does not
                // accept comparing one column with another.
                if (l.Col != null && r.Col != null)
                    return it => Compare(l.Col.Type, l.Col.Get(it), new Tok { Kind = 's', Text = Text(r.Col.Get(it)) }, op);
                if (l.Fn != null && r.Lit != null && (op == "eq" || op == "ne"))
                {
                    bool want = r.Lit.Text.ToLowerInvariant() == "true" || r.Lit.Text == "1";
                    return it => (l.Fn(it) == want) == (op == "eq");
                }
                throw new SpError(400, "The expression is not valid: unsupported comparison.");
            }
        }

        static readonly HashSet<string> Ops = new HashSet<string> { "eq", "ne", "lt", "le", "gt", "ge" };

        static List<Tok> Lex(string s)
        {
            var list = new List<Tok>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '(' || c == ')' || c == ',') { list.Add(new Tok { Kind = c, Text = c.ToString() }); i++; continue; }
                if (c == '\'') { list.Add(new Tok { Kind = 's', Text = Quoted(s, ref i) }); continue; }
                if (char.IsDigit(c) || (c == '-' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    int st = i++;
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    list.Add(new Tok { Kind = 'n', Text = s.Substring(st, i - st) });
                    continue;
                }
                if (char.IsLetter(c) || c == '_')
                {
                    int st = i;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '/' || s[i] == '.')) i++;
                    string w = s.Substring(st, i - st);
                    if (i < s.Length && s[i] == '\'' && (w == "datetime" || w == "guid"))
                        list.Add(new Tok { Kind = w == "datetime" ? 'd' : 's', Text = Quoted(s, ref i) });
                    else
                        list.Add(new Tok { Kind = 'w', Text = w });
                    continue;
                }
                throw new SpError(400, "The expression is not valid: unexpected character '" + c + "'.");
            }
            return list;
        }

        static string Quoted(string s, ref int i)
        {
            var sb = new System.Text.StringBuilder();
            i++;
            while (true)
            {
                if (i >= s.Length) throw new SpError(400, "The expression is not valid: unterminated string.");
                if (s[i] == '\'')
                {
                    if (i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                    i++;
                    return sb.ToString();
                }
                sb.Append(s[i++]);
            }
        }

        public static Func<JObject, bool> Parse(string text, Func<string, Col> resolve)
        {
            if (string.IsNullOrWhiteSpace(text))
                return it => true;
            return new Parser(text, resolve).ParseAll();
        }

        static bool Compare(string type, JToken v, Tok lit, string op)
        {
            string lt = lit.Text;
            if ((lit.Kind == 'w' && lt.ToLowerInvariant() == "null") || (lit.Kind == 's' && lt == ""))
                return op == "eq" ? IsEmpty(v) : op == "ne" && !IsEmpty(v);
            if (type == "multi")
            {
                bool any = v is JArray arr && arr.Any(x => string.Equals(Text(x), lt, StringComparison.OrdinalIgnoreCase));
                return op == "eq" ? any : op == "ne" && !any;
            }
            if (IsEmpty(v))
                return op == "ne";
            int c;
            if (type == "number" || type == "bool")
            {
                double? a = Num(v), b = LitNum(lit);
                if (a == null || b == null) return op == "ne";
                c = a.Value.CompareTo(b.Value);
            }
            else if (type == "date")
            {
                string b = Site.NormDate(lt);
                if (b == null) return op == "ne";
                c = string.CompareOrdinal(Text(v), b);
            }
            else
            {
                c = string.Compare(Text(v), lt, StringComparison.OrdinalIgnoreCase);
            }
            switch (op)
            {
                case "eq": return c == 0;
                case "ne": return c != 0;
                case "lt": return c < 0;
                case "le": return c <= 0;
                case "gt": return c > 0;
                default: return c >= 0;
            }
        }

        public static bool IsEmpty(JToken v) => v == null || v.Type == JTokenType.Null || (v.Type == JTokenType.String && (string)v == "");

        public static string Text(JToken v)
        {
            if (IsEmpty(v)) return null;
            switch (v.Type)
            {
                case JTokenType.Float: return ((double)v).ToString("R", Inv);
                case JTokenType.Boolean: return (bool)v ? "true" : "false";
                case JTokenType.Array: return string.Join(";", v.Select(Text));
                case JTokenType.String:
                case JTokenType.Integer: return v.ToString();
                default: return v.ToString(Newtonsoft.Json.Formatting.None);
            }
        }

        public static double? Num(JToken v)
        {
            if (IsEmpty(v)) return null;
            if (v.Type == JTokenType.Boolean) return (bool)v ? 1 : 0;
            if (v.Type == JTokenType.Integer || v.Type == JTokenType.Float) return (double)v;
            return ParseNum((string)v);
        }

        static double? LitNum(Tok lit)
        {
            string t = lit.Text.ToLowerInvariant();
            if (t == "true" || t == "yes") return 1;
            if (t == "false" || t == "no") return 0;
            return ParseNum(lit.Text);
        }

        static double? ParseNum(string s) =>
            double.TryParse(s, NumberStyles.Float, Inv, out double d) ? d : (double?)null;

        // Sort/skiptoken key of one column: a double for numeric columns, text otherwise; null sorts first.
        public static object Key(Col col, JToken v) => col.Numeric ? (object)Num(v) : Text(v);

        public static object KeyFromText(Col col, string s) => s == null ? null : col.Numeric ? (object)ParseNum(s) : s;

        public static string KeyText(object k) => k == null ? null : k is double d ? d.ToString("R", Inv) : (string)k;

        public static int CompareKeys(object a, object b)
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            if (a is double x && b is double y) return x.CompareTo(y);
            return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
