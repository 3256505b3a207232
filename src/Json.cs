/*
 * Parses command text by recursive descent and writes string literals for output lines. Parse
 * calls Value, which skips white space and dispatches on the next character to Object, Array,
 * String, Word or Number. These readers share one index passed by ref, and each leaves it just
 * past what it consumed. Containers call Value again for their members. Every error is a
 * FormatException naming the index where reading stopped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

// Минимальный JSON: разбор команд stdin и запись строковых литералов в выходные строки.
// Объект — Dictionary<string, object>, массив — List<object>, число — double, true/false — bool.
internal static class Json
{
    // Malformed text, or anything but white space after the value, throws FormatException.
    public static object Parse(string text)
    {
        int at = 0;
        object value = Value(text, ref at);
        Space(text, ref at);
        if (at != text.Length) throw Fault(at);
        return value;
    }

    // One string literal; non-ASCII text stays as it is, since the output stream is UTF-8.
    public static void Write(StringBuilder builder, string text)
    {
        builder.Append('"');
        foreach (char ch in text)
        {
            switch (ch)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                default:
                    if (ch < ' ') builder.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                    else builder.Append(ch);
                    break;
            }
        }
        builder.Append('"');
    }

    static object Value(string text, ref int at)
    {
        Space(text, ref at);
        // Empty or all-space input fails here, so Parse("") throws at position 0.
        if (at >= text.Length) throw Fault(at);
        switch (text[at])
        {
            case '{': return Object(text, ref at);
            case '[': return Array(text, ref at);
            case '"': return String(text, ref at);
            case 't': return Word(text, ref at, "true", true);
            case 'f': return Word(text, ref at, "false", false);
            case 'n': return Word(text, ref at, "null", null);
            // Any other character falls to Number, which rejects it: for "x" it finds no digits
            // and faults at the start.
            default: return Number(text, ref at);
        }
    }

    static Dictionary<string, object> Object(string text, ref int at)
    {
        var result = new Dictionary<string, object>(StringComparer.Ordinal);
        at++;
        Space(text, ref at);
        // The empty container is handled before the loop. The loop then demands a quoted key, so
        // "{,}" and a trailing comma as in {"a":1,} both throw.
        if (at < text.Length && text[at] == '}') { at++; return result; }
        while (true)
        {
            Space(text, ref at);
            if (at >= text.Length || text[at] != '"') throw Fault(at);
            string key = String(text, ref at);
            Expect(text, ref at, ':');
            // A repeated key overwrites the earlier one, so the last value wins.
            result[key] = Value(text, ref at);
            Space(text, ref at);
            if (at < text.Length && text[at] == ',') { at++; continue; }
            Expect(text, ref at, '}');
            return result;
        }
    }

    static List<object> Array(string text, ref int at)
    {
        var result = new List<object>();
        at++;
        Space(text, ref at);
        if (at < text.Length && text[at] == ']') { at++; return result; }
        while (true)
        {
            result.Add(Value(text, ref at));
            Space(text, ref at);
            if (at < text.Length && text[at] == ',') { at++; continue; }
            Expect(text, ref at, ']');
            return result;
        }
    }

    static string String(string text, ref int at)
    {
        var builder = new StringBuilder();
        at++;
        while (true)
        {
            // A raw control character inside a string, or the end of text before the closing
            // quote, throws.
            if (at >= text.Length || text[at] < ' ') throw Fault(at);
            char ch = text[at++];
            if (ch == '"') return builder.ToString();
            if (ch != '\\') { builder.Append(ch); continue; }
            if (at >= text.Length) throw Fault(at);
            switch (text[at++])
            {
                case '"': builder.Append('"'); break;
                case '\\': builder.Append('\\'); break;
                case '/': builder.Append('/'); break;
                case 'b': builder.Append('\b'); break;
                case 'f': builder.Append('\f'); break;
                case 'n': builder.Append('\n'); break;
                case 'r': builder.Append('\r'); break;
                case 't': builder.Append('\t'); break;
                case 'u':
                    int code;
                    if (at + 4 > text.Length || !int.TryParse(text.Substring(at, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                        throw Fault(at);
                    builder.Append((char)code);
                    at += 4;
                    break;
                // The position reported is that of the unknown escape letter, one back from at.
                default: throw Fault(at - 1);
            }
        }
    }

    static object Word(string text, ref int at, string word, object value)
    {
        // Near the end of text the comparison sees fewer characters and differs, so "tru" throws.
        // "trueX" passes here and fails later at X.
        if (string.CompareOrdinal(text, at, word, 0, word.Length) != 0) throw Fault(at);
        at += word.Length;
        return value;
    }

    static double Number(string text, ref int at)
    {
        int start = at;
        if (at < text.Length && text[at] == '-') at++;
        int digits = Digits(text, ref at);
        // JSON allows no leading zero before further digits and no bare sign.
        if (digits == 0 || (digits > 1 && text[at - digits] == '0')) throw Fault(start);
        if (at < text.Length && text[at] == '.')
        {
            at++;
            if (Digits(text, ref at) == 0) throw Fault(at);
        }
        if (at < text.Length && (text[at] == 'e' || text[at] == 'E'))
        {
            at++;
            if (at < text.Length && (text[at] == '+' || text[at] == '-')) at++;
            if (Digits(text, ref at) == 0) throw Fault(at);
        }
        // The span was checked against JSON number syntax above, so the invariant-culture parse
        // sees only that form.
        return double.Parse(text.Substring(start, at - start), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    static int Digits(string text, ref int at)
    {
        int start = at;
        while (at < text.Length && text[at] >= '0' && text[at] <= '9') at++;
        return at - start;
    }

    static void Expect(string text, ref int at, char ch)
    {
        Space(text, ref at);
        if (at >= text.Length || text[at] != ch) throw Fault(at);
        at++;
    }

    static void Space(string text, ref int at)
    {
        while (at < text.Length && (text[at] == ' ' || text[at] == '\t' || text[at] == '\n' || text[at] == '\r')) at++;
    }

    static FormatException Fault(int at)
    {
        return new FormatException("JSON: ошибка в позиции " + at.ToString(CultureInfo.InvariantCulture));
    }
}
