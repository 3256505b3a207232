using System.Collections.Generic;
using System.Globalization;
using System.Text;

// Запись одного кандидата кнопки микрофона — те же ключи, что у узлов Uia.AppendNode.
internal static class Element
{
    // Keys in the pinned order; a null or empty text and a null number leave their key out.
    public static string Json(string role, string name, string help, string automationId, int? state, double? width, double? height, string host)
    {
        var builder = new StringBuilder("{");
        Field(builder, "role", role);
        Field(builder, "title", name);
        Field(builder, "help", help);
        Field(builder, "id", automationId);
        if (state != null) Number(builder, "state", state.Value);
        if (width != null) Number(builder, "w", width.Value);
        if (height != null) Number(builder, "h", height.Value);
        Field(builder, "host", host);
        return builder.Append('}').ToString();
    }

    // The chain as a JSON array of strings, in the order given (nearest first).
    public static string Ancestors(List<string> chain)
    {
        var builder = new StringBuilder("[");
        foreach (var id in chain)
        {
            if (builder.Length > 1) builder.Append(',');
            global::Json.Write(builder, id);
        }
        return builder.Append(']').ToString();
    }

    public static string WithAncestors(string json, string ancestors)
    {
        if (ancestors == null) return json;
        return json.Substring(0, json.Length - 1) + ",\"anc\":" + ancestors + "}";
    }

    static void Field(StringBuilder builder, string key, string value)
    {
        if (string.IsNullOrEmpty(value)) return;
        Key(builder, key);
        global::Json.Write(builder, value);
    }

    static void Number(StringBuilder builder, string key, double value)
    {
        Key(builder, key);
        builder.Append(value.ToString(CultureInfo.InvariantCulture));
    }

    static void Key(StringBuilder builder, string key)
    {
        if (builder.Length > 1) builder.Append(',');
        builder.Append('"').Append(key).Append("\":");
    }
}
