using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// One value of a JSON document as the JSON viewer and editor show it. Object members carry their
/// property name in Key, array items "[index]".
/// </summary>
public class SxJsonNode
{
    /// <summary>
    /// Every instance gets a new 32-digit hex id, so parsing the same text twice gives different
    /// ids.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// The root node's key is empty.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    /// <summary>Path from the root, e.g. <c>$.items[0].name</c>.</summary>
    public string Path { get; set; } = "$";
    public SxJsonNodeType Type { get; set; }
    /// <summary>String content; as written in the source (escapes kept) when HasUnicodeEscape is set.</summary>
    public string? StringValue { get; set; }
    public double? NumberValue { get; set; }
    public bool? BooleanValue { get; set; }
    public DateTime? DateValue { get; set; }
    public List<SxJsonNode> Children { get; } = new();
    public bool IsExpanded { get; set; } = true;
    public bool IsEditingKey { get; set; }
    /// <summary>Key text being edited; on a parse failure the root node holds the error here.</summary>
    public string? KeyEditBuffer { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>True when the source string used \uXXXX escapes.</summary>
    public bool HasUnicodeEscape { get; set; }

    public string DecodedStringValue
    {
        get
        {
            if (StringValue == null) return string.Empty;
            if (!HasUnicodeEscape) return StringValue;
            try
            {
                return JsonSerializer.Deserialize<string>("\"" + StringValue + "\"") ?? StringValue;
            }
            catch (JsonException)
            {
                return StringValue;
            }
        }
    }

    /// <summary>
    /// "D" requires the hyphenated 8-4-4-4-12 form.
    /// </summary>
    public bool IsUuid => Type == SxJsonNodeType.String && Guid.TryParseExact(DecodedStringValue, "D", out _);

    /// <summary>
    /// The value must be exactly 24 hex digits, in either case.
    /// </summary>
    public bool IsMongoId => Type == SxJsonNodeType.String && DecodedStringValue.Length == 24 && DecodedStringValue.All(Uri.IsHexDigit);

    /// <summary>
    /// This holds only for a string under the key "$date" that parses as a date.
    /// </summary>
    public bool IsMongoDate => Type == SxJsonNodeType.String && Key == "$date" && TryParseDate(DecodedStringValue, out _);

    public bool IsDateTimeString
    {
        get
        {
            var text = DecodedStringValue;
            // The length check comes before indexing, and hyphens at positions 4 and 7 require a
            // yyyy-MM-dd style prefix. For non-string nodes DecodedStringValue is empty, so the
            // check fails.
            return Type == SxJsonNodeType.String && text.Length >= 10 && text[4] == '-' && text[7] == '-' && TryParseDate(text, out _);
        }
    }

    public string MongoIdTooltipText
    {
        get
        {
            if (!IsMongoId) return string.Empty;
            // The first 8 hex digits are read as seconds since the Unix epoch, so a prefix of
            // "0000003c" means 60 seconds after it.
            var seconds = long.Parse(DecodedStringValue[..8], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return $"ObjectId, created {DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime:yyyy-MM-dd HH:mm:ss} UTC";
        }
    }

    public string MongoDateTooltipText =>
        TryParseDate(DecodedStringValue, out var date) ? $"MongoDB date: {date.ToUniversalTime():yyyy-MM-dd HH:mm:ss} UTC" : string.Empty;

    /// <summary>
    /// RoundtripKind keeps a "Z" or an offset in the text, and the invariant culture fixes the
    /// parse format.
    /// </summary>
    private static bool TryParseDate(string text, out DateTimeOffset value) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value);
}

/// <summary>Parses JSON text into a <see cref="SxJsonNode"/> tree.</summary>
public static class SxJsonParser
{
    /// <summary>
    /// Parses the text; invalid JSON gives a Null node whose KeyEditBuffer holds the error message
    /// and StringValue the text as given.
    /// </summary>
    public static SxJsonNode Parse(string json)
    {
        try
        {
            // Trailing commas are rejected, so "[1,2,]" fails. The document is disposed here,
            // after the tree has been built from strings read out of it.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = false });
            return FromElement(document.RootElement, string.Empty, "$");
        }
        catch (JsonException ex)
        {
            // Reuses KeyEditBuffer as the error slot on the root.
            return new SxJsonNode { Type = SxJsonNodeType.Null, StringValue = json, KeyEditBuffer = ex.Message };
        }
    }

    private static SxJsonNode FromElement(JsonElement element, string key, string path)
    {
        var node = new SxJsonNode { Key = key, Path = path };
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                node.Type = SxJsonNodeType.Object;
                foreach (var property in element.EnumerateObject())
                {
                    // An object child's path appends ".name", so {"items":[{"name":1}]} gives
                    // $.items[0].name.
                    node.Children.Add(FromElement(property.Value, property.Name, $"{path}.{property.Name}"));
                }
                break;
            case JsonValueKind.Array:
                node.Type = SxJsonNodeType.Array;
                var index = 0;
                foreach (var item in element.EnumerateArray())
                {
                    node.Children.Add(FromElement(item, $"[{index}]", $"{path}[{index}]"));
                    index++;
                }
                break;
            case JsonValueKind.String:
                node.Type = SxJsonNodeType.String;
                var raw = element.GetRawText();
                // GetRawText includes the surrounding quotes, and this slice drops them.
                raw = raw[1..^1];
                node.HasUnicodeEscape = raw.Contains("\\u", StringComparison.Ordinal);
                node.StringValue = node.HasUnicodeEscape ? raw : element.GetString();
                break;
            case JsonValueKind.Number:
                node.Type = SxJsonNodeType.Number;
                node.NumberValue = element.GetDouble();
                break;
            case JsonValueKind.True:
            case JsonValueKind.False:
                node.Type = SxJsonNodeType.Boolean;
                node.BooleanValue = element.GetBoolean();
                break;
            // JSON null lands here.
            default:
                node.Type = SxJsonNodeType.Null;
                break;
        }
        return node;
    }
}

/// <summary>Writes a <see cref="SxJsonNode"/> tree back to JSON text.</summary>
public static class SxJsonSerializer
{
    /// <summary>
    /// An indent of 0 or less gives compact output with no newlines and ":" with no space after it.
    /// </summary>
    public static string Serialize(SxJsonNode node, int indent = 2)
    {
        var builder = new StringBuilder();
        Write(builder, node, indent, 0);
        return builder.ToString();
    }

    private static void Write(StringBuilder builder, SxJsonNode node, int indent, int depth)
    {
        switch (node.Type)
        {
            case SxJsonNodeType.Object:
            case SxJsonNodeType.Array:
                var isObject = node.Type == SxJsonNodeType.Object;
                builder.Append(isObject ? '{' : '[');
                // Empty containers are written as {} or [] with no newline.
                if (node.Children.Count > 0)
                {
                    for (var i = 0; i < node.Children.Count; i++)
                    {
                        var child = node.Children[i];
                        NewLine(builder, indent, depth + 1);
                        if (isObject)
                        {
                            // Keys are always re-quoted from their stored text.
                            builder.Append(Quote(child.Key)).Append(indent > 0 ? ": " : ":");
                        }
                        Write(builder, child, indent, depth + 1);
                        if (i < node.Children.Count - 1) builder.Append(',');
                    }
                    NewLine(builder, indent, depth);
                }
                builder.Append(isObject ? '}' : ']');
                break;
            case SxJsonNodeType.String:
                // Raw escaped text is written verbatim only if it still decodes as a JSON string.
                // Otherwise it is quoted afresh, which escapes its backslashes.
                builder.Append(node.HasUnicodeEscape && IsValidEscaped(node.StringValue) ? "\"" + node.StringValue + "\"" : Quote(node.StringValue ?? string.Empty));
                break;
            case SxJsonNodeType.Number:
                // A missing number is written as 0. "R" with the invariant culture writes 0.1 as
                // "0.1", with a '.' decimal point in any culture.
                builder.Append((node.NumberValue ?? 0).ToString("R", CultureInfo.InvariantCulture));
                break;
            case SxJsonNodeType.Boolean:
                // A missing boolean is written as false.
                builder.Append(node.BooleanValue == true ? "true" : "false");
                break;
            default:
                builder.Append("null");
                break;
        }
    }

    private static void NewLine(StringBuilder builder, int indent, int depth)
    {
        if (indent <= 0) return;
        // With indent 2 at depth 3, this writes a newline and 6 spaces.
        builder.Append('\n').Append(' ', indent * depth);
    }

    private static string Quote(string text) =>
        JsonSerializer.Serialize(text, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    private static bool IsValidEscaped(string? text)
    {
        if (text == null) return false;
        try
        {
            // The result is discarded; only whether it throws matters.
            JsonSerializer.Deserialize<string>("\"" + text + "\"");
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
