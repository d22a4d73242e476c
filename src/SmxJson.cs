/*
 * Reads, holds and writes JSON for SMX packages. SmxJsonParser turns text into a tree of
 * SmxJsonNode values. It keeps object members in source order and numbers as their exact source
 * text, and rejects anything outside strict JSON with an InvalidDataException. Callers read nodes
 * through the As accessors, which fall back to an empty string, zero or a default instead of
 * throwing, and change them through Set. A node writes itself either in member order, optionally
 * without its own Checksum, or sorted at every level; both forms escape strings through
 * SmxJsonWriter.Quote, which SmxJsonWriter.Serialize also uses for plain .NET values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Kind decides which store of a node is in use: Members for Object, ArrayItems for Array, the
    /// private text for String and Number, and flag for Bool. Null uses none of them.
    /// </summary>
    internal enum SmxJsonKind
    {
        Object,
        Array,
        String,
        Number,
        Bool,
        Null
    }

    /// <summary>
    /// JSON value of an SMX package. Object members keep their order; numbers keep their source text.
    /// </summary>
    internal sealed class SmxJsonNode
    {
        internal SmxJsonKind Kind { get; private set; }
        /// <summary>
        /// A list of pairs rather than a dictionary, so writing reproduces the parsed order and
        /// duplicate names survive. Get and Set both act on the first member with a matching name.
        /// </summary>
        internal readonly List<KeyValuePair<string, SmxJsonNode>> Members = new List<KeyValuePair<string, SmxJsonNode>>();
        internal List<SmxJsonNode> ArrayItems { get; private set; }
        /// <summary>
        /// Holds a string's unescaped value or a number's literal text; "1.50" stays "1.50" and is
        /// written back unchanged.
        /// </summary>
        private string text;
        private bool flag;

        /// <summary>
        /// Every node gets an empty ArrayItems list whatever its kind, so enumerating it needs no
        /// null check.
        /// </summary>
        internal SmxJsonNode(SmxJsonKind kind) { Kind = kind; ArrayItems = new List<SmxJsonNode>(); }

        /// <summary>
        /// A null value becomes a Null node, so it is later written as null rather than as an empty
        /// string.
        /// </summary>
        internal static SmxJsonNode String(string value) { return value == null ? new SmxJsonNode(SmxJsonKind.Null) : new SmxJsonNode(SmxJsonKind.String) { text = value }; }
        /// <summary>
        /// raw is stored without any check and Write copies it verbatim, so it must already be a
        /// valid JSON number.
        /// </summary>
        internal static SmxJsonNode Number(string raw) { return new SmxJsonNode(SmxJsonKind.Number) { text = raw }; }
        /// <summary>
        /// Invariant culture keeps the decimal point, and decimal keeps its scale: 12.50M becomes
        /// "12.50", not "12.5" and not "12,50".
        /// </summary>
        internal static SmxJsonNode Number(decimal value) { return Number(value.ToString(CultureInfo.InvariantCulture)); }
        internal static SmxJsonNode Bool(bool value) { return new SmxJsonNode(SmxJsonKind.Bool) { flag = value }; }

        /// <summary>Member of an object by exact name; null when missing or when this is no object.</summary>
        internal SmxJsonNode Get(string name)
        {
            if (Kind != SmxJsonKind.Object) return null;
            // Linear scan in member order; with duplicate names the first one wins, the same
            // member Set would replace.
            foreach (KeyValuePair<string, SmxJsonNode> m in Members) if (string.Equals(m.Key, name, StringComparison.Ordinal)) return m.Value;
            return null;
        }

        /// <summary>Replaces the member with that name or appends it.</summary>
        internal void Set(string name, SmxJsonNode value)
        {
            if (Kind != SmxJsonKind.Object) throw new InvalidDataException("Kein JSON-Objekt.");
            // Replacing in place keeps the member's position, so the written JSON changes only in
            // that value.
            int index = Members.FindIndex(m => string.Equals(m.Key, name, StringComparison.Ordinal));
            // A null value is stored as a Null node, so Members never holds a null and Write can
            // recurse without checks.
            KeyValuePair<string, SmxJsonNode> entry = new KeyValuePair<string, SmxJsonNode>(name, value ?? new SmxJsonNode(SmxJsonKind.Null));
            if (index >= 0) Members[index] = entry; else Members.Add(entry);
        }

        /// <summary>
        /// Scalars come back without quotes and Null as an empty string; objects and arrays give
        /// their compact JSON including any Checksum member.
        /// </summary>
        internal string AsString()
        {
            switch (Kind)
            {
                case SmxJsonKind.String:
                case SmxJsonKind.Number: return text;
                case SmxJsonKind.Bool: return flag ? "true" : "false";
                case SmxJsonKind.Null: return "";
                default: return ToCompactJson(false);
            }
        }

        internal decimal AsDecimal()
        {
            decimal value;
            // NumberStyles.Float allows a sign, a fraction and an exponent, so "1e3" gives 1000.
            // Any other kind, text that does not parse, or a value beyond decimal range such as
            // "1e40" gives 0.
            return (Kind == SmxJsonKind.Number || Kind == SmxJsonKind.String) && decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0M;
        }

        internal int AsInt()
        {
            decimal value = AsDecimal();
            // Truncates toward zero: 3.9 gives 3 and -3.9 gives -3. A value outside int range,
            // such as 3000000000, gives 0 instead of overflowing.
            return value > int.MaxValue || value < int.MinValue ? 0 : (int)decimal.Truncate(value);
        }

        internal bool AsBool(bool fallback = false)
        {
            bool value;
            if (Kind == SmxJsonKind.Bool) return flag;
            // bool.TryParse ignores case, so the string "True" counts as true; numbers, null and
            // other text give fallback.
            return Kind == SmxJsonKind.String && bool.TryParse(text, out value) ? value : fallback;
        }

        /// <summary>
        /// Compact JSON. withoutChecksum leaves out this object's own "Checksum" member, the form the
        /// package checksum is computed over.
        /// </summary>
        internal string ToCompactJson(bool withoutChecksum)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, withoutChecksum, false);
            return sb.ToString();
        }

        /// <summary>Compact JSON with object members sorted ordinally at every level.</summary>
        internal string ToCanonicalJson()
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, false, true);
            return sb.ToString();
        }

        private void Write(StringBuilder sb, bool withoutChecksum, bool sorted)
        {
            switch (Kind)
            {
                case SmxJsonKind.Object:
                    sb.Append('{');
                    bool first = true;
                    // OrderBy is stable and ordinal, so uppercase sorts first: keys "b", "a", "A"
                    // come out as "A", "a", "b", and duplicate names keep their relative order.
                    IEnumerable<KeyValuePair<string, SmxJsonNode>> members = sorted ? Members.OrderBy(m => m.Key, StringComparer.Ordinal) : (IEnumerable<KeyValuePair<string, SmxJsonNode>>)Members;
                    foreach (KeyValuePair<string, SmxJsonNode> m in members)
                    {
                        // Only the object on which ToCompactJson was called drops its Checksum,
                        // because nested members are written with withoutChecksum false.
                        if (withoutChecksum && m.Key == "Checksum") continue;
                        // first is cleared only after a member is written, so a skipped leading
                        // Checksum leaves no stray comma.
                        if (!first) sb.Append(',');
                        first = false;
                        SmxJsonWriter.Quote(sb, m.Key);
                        sb.Append(':');
                        m.Value.Write(sb, false, sorted);
                    }
                    sb.Append('}');
                    break;
                case SmxJsonKind.Array:
                    sb.Append('[');
                    for (int i = 0; i < ArrayItems.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        ArrayItems[i].Write(sb, false, sorted);
                    }
                    sb.Append(']');
                    break;
                case SmxJsonKind.String: SmxJsonWriter.Quote(sb, text); break;
                // The stored literal is copied byte for byte, so forms such as 1E+2 or 0.10
                // survive a read and write.
                case SmxJsonKind.Number: sb.Append(text); break;
                case SmxJsonKind.Bool: sb.Append(flag ? "true" : "false"); break;
                // Null is the only kind left at this point.
                default: sb.Append("null"); break;
            }
        }
    }

    /// <summary>Strict JSON parser (RFC 8259); any error is an InvalidDataException.</summary>
    internal sealed class SmxJsonParser
    {
        private readonly string s;
        /// <summary>
        /// Read position into s; every helper advances it past what it consumed, and Fail reports
        /// it as the error position.
        /// </summary>
        private int p;

        private SmxJsonParser(string text) { s = text; }

        internal static SmxJsonNode Parse(string text)
        {
            if (text == null) throw new InvalidDataException("Leere JSON-Daten.");
            SmxJsonParser parser = new SmxJsonParser(text);
            // A byte order mark is skipped only at the very start; anywhere else it is an
            // unexpected character.
            if (parser.s.Length > 0 && parser.s[0] == '\uFEFF') parser.p = 1;
            SmxJsonNode node = parser.Value();
            parser.Space();
            // Only whitespace may follow the single top-level value, so "{}{}" or "true x" fail
            // here.
            if (parser.p != parser.s.Length) parser.Fail();
            return node;
        }

        private void Fail() { throw new InvalidDataException("Ungültiges JSON an Position " + p.ToString(CultureInfo.InvariantCulture) + "."); }

        /// <summary>
        /// Only the four JSON whitespace characters count; a non-breaking space or a form feed
        /// between tokens fails.
        /// </summary>
        private void Space() { while (p < s.Length && (s[p] == ' ' || s[p] == '\t' || s[p] == '\r' || s[p] == '\n')) p++; }

        /// <summary>
        /// Compares the whole keyword at p: "tru" at the end or "trux" fails at once, while "truex"
        /// passes here and fails later on the extra x.
        /// </summary>
        private void Expect(string word) { if (string.CompareOrdinal(s, p, word, 0, word.Length) != 0) Fail(); p += word.Length; }

        private SmxJsonNode Value()
        {
            Space();
            // Reached when the text ends where a value is needed, as with an empty string or
            // "[1,".
            if (p >= s.Length) Fail();
            char c = s[p];
            if (c == '{')
            {
                SmxJsonNode node = new SmxJsonNode(SmxJsonKind.Object);
                p++; Space();
                // The empty object is handled before the loop because the loop demands a name.
                // This also rejects a trailing comma: in {"a":1,} the loop finds } where a quote
                // must be.
                if (p < s.Length && s[p] == '}') { p++; return node; }
                while (true)
                {
                    Space();
                    if (p >= s.Length || s[p] != '"') Fail();
                    string name = Text();
                    Space();
                    if (p >= s.Length || s[p] != ':') Fail();
                    p++;
                    // Names are appended without a duplicate check, so {"a":1,"a":2} yields two
                    // members in that order.
                    node.Members.Add(new KeyValuePair<string, SmxJsonNode>(name, Value()));
                    Space();
                    if (p < s.Length && s[p] == ',') { p++; continue; }
                    if (p < s.Length && s[p] == '}') { p++; return node; }
                    Fail();
                }
            }
            if (c == '[')
            {
                SmxJsonNode node = new SmxJsonNode(SmxJsonKind.Array);
                p++; Space();
                // As with objects, "[1,]" fails because Value meets ] where a value must start.
                if (p < s.Length && s[p] == ']') { p++; return node; }
                while (true)
                {
                    node.ArrayItems.Add(Value());
                    Space();
                    if (p < s.Length && s[p] == ',') { p++; continue; }
                    if (p < s.Length && s[p] == ']') { p++; return node; }
                    Fail();
                }
            }
            if (c == '"') return SmxJsonNode.String(Text());
            if (c == 't') { Expect("true"); return SmxJsonNode.Bool(true); }
            if (c == 'f') { Expect("false"); return SmxJsonNode.Bool(false); }
            if (c == 'n') { Expect("null"); return new SmxJsonNode(SmxJsonKind.Null); }
            // Number grammar is an optional minus, then either 0 or a digit run starting 1 to 9,
            // then an optional fraction and exponent. "+1" and ".5" fail at the first check, "-",
            // "1." and "1e" fail here, and "01" stops after 0 and fails at the caller.
            int start = p;
            if (s[p] == '-') p++;
            if (p < s.Length && s[p] == '0') p++;
            else if (p < s.Length && s[p] >= '1' && s[p] <= '9') Digits();
            else Fail();
            if (p < s.Length && s[p] == '.') { p++; if (!Digits()) Fail(); }
            if (p < s.Length && (s[p] == 'e' || s[p] == 'E'))
            {
                p++;
                if (p < s.Length && (s[p] == '+' || s[p] == '-')) p++;
                if (!Digits()) Fail();
            }
            // The literal text is kept rather than a parsed value, so no precision is lost and
            // AsDecimal parses only when asked.
            return SmxJsonNode.Number(s.Substring(start, p - start));
        }

        /// <summary>
        /// Reports whether at least one digit was consumed; callers use this to reject an empty
        /// fraction or exponent.
        /// </summary>
        private bool Digits() { int start = p; while (p < s.Length && s[p] >= '0' && s[p] <= '9') p++; return p > start; }

        private string Text()
        {
            // Entered with p on the opening quote; returns with p just past the closing quote.
            p++;
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                if (p >= s.Length) Fail();
                char c = s[p++];
                if (c == '"') return sb.ToString();
                // JSON requires control characters inside strings to be escaped, so a raw tab or
                // line break fails.
                if (c < ' ') Fail();
                if (c != '\\') { sb.Append(c); continue; }
                if (p >= s.Length) Fail();
                char e = s[p++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code = 0;
                        if (p + 4 > s.Length || !int.TryParse(s.Substring(p, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) Fail();
                        sb.Append((char)code); p += 4; break;
                    // Any other escape letter, such as \x or \', is an error.
                    default: Fail(); break;
                }
            }
        }
    }

    /// <summary>Writes plain .NET values (strings, numbers, bools, lists, string dictionaries, nodes) as compact JSON.</summary>
    internal static class SmxJsonWriter
    {
        /// <summary>
        /// Output has no whitespace; nodes are embedded in their own compact form, including any
        /// Checksum member.
        /// </summary>
        internal static string Serialize(object value)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object value)
        {
            if (value == null) { sb.Append("null"); return; }
            SmxJsonNode node = value as SmxJsonNode;
            if (node != null) { sb.Append(node.ToCompactJson(false)); return; }
            // The checks run from specific to general. A string is itself an IEnumerable of char
            // and would otherwise become an array, and a dictionary would otherwise become a list
            // of entries.
            if (value is string || value is char || value is Guid) { Quote(sb, Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
            // Written as a quoted string in the round-trip "o" pattern, which keeps fractional
            // seconds and the Kind information.
            if (value is DateTime) { Quote(sb, ((DateTime)value).ToString("o", CultureInfo.InvariantCulture)); return; }
            if (value is bool) { sb.Append((bool)value ? "true" : "false"); return; }
            if (value is int || value is long || value is decimal || value is short || value is byte || value is double || value is float || value is uint || value is ulong)
            {
                // Invariant culture keeps 1.5 as 1.5 under a German culture instead of 1,5.
                sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); return;
            }
            IDictionary map = value as IDictionary;
            if (map != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in map)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // Keys become text with the invariant culture, and members follow the
                    // dictionary's own enumeration order.
                    Quote(sb, Convert.ToString(e.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    Write(sb, e.Value);
                }
                sb.Append('}');
                return;
            }
            IEnumerable list = value as IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, item);
                }
                sb.Append(']');
                return;
            }
            // Any other value, such as an enum, is written as its quoted ToString text.
            Quote(sb, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Both node and value writing escape through here, so the parser reads either output back.
        /// A null value is written as "", not as null.
        /// </summary>
        internal static void Quote(StringBuilder sb, string value)
        {
            sb.Append('"');
            foreach (char c in value ?? "")
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }

    public partial class MainForm
    {
        /// <summary>Result value as shown in the exchange lists, e.g. 385.4 or 92.</summary>
        private static string SmxFmt(decimal value) { return value.ToString("0.##", CultureInfo.CurrentCulture); }
    }
}
