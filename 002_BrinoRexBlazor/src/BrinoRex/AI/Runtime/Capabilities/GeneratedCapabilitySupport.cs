/*
 * Converts tool-call arguments, held in a dictionary as CLR values, JsonElement or JsonNode, into
 * typed parameter values, and wraps return values or exceptions as BrinoRexToolResult. Results
 * built here carry an empty Id, which the executing surface later replaces with the call's id.
 * Conversion problems are rethrown as ArgumentException, which Failure maps to "InvalidArguments".
 * Argument names are matched exactly first, then ignoring case.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime.Capabilities;

/// <summary>
/// Helpers the generated capability providers call: argument coercion from tool-call arguments,
/// and building <see cref="BrinoRexToolResult"/>s from return values and exceptions.
/// </summary>
public static class GeneratedCapabilitySupport
{
    /// <summary>
    /// Web defaults mean camelCase names, case-insensitive property matching and numbers accepted
    /// as JSON strings when reading.
    /// </summary>
    private static readonly JsonSerializerOptions ValueJson = new(JsonSerializerDefaults.Web);

    /// <summary>Reads a required argument; a missing or null value throws <see cref="ArgumentException"/>.</summary>
    public static T CoerceRequired<T>(IReadOnlyDictionary<string, object?> args, string name)
    {
        ArgumentNullException.ThrowIfNull(args);
        // A JSON null counts as missing, so {"count": null} for a required count throws just as an
        // absent key would.
        if (!TryGet(args, name, out var raw) || IsNull(raw))
            throw new ArgumentException($"Missing required argument '{name}'.", name);
        return Coerce<T>(raw, name);
    }

    /// <summary>Reads an optional argument, or <paramref name="defaultValue"/> when it is absent or null.</summary>
    public static T CoerceArgument<T>(IReadOnlyDictionary<string, object?> args, string name, T defaultValue)
    {
        ArgumentNullException.ThrowIfNull(args);
        // An argument that is present but null yields the default, as an absent one does.
        if (!TryGet(args, name, out var raw) || IsNull(raw))
            return defaultValue;
        return Coerce<T>(raw, name);
    }

    /// <summary>
    /// The empty Id is a placeholder until the caller stamps the call's id on the result.
    /// </summary>
    public static BrinoRexToolResult Success(string name, string? summary) =>
        new(string.Empty, name, true) { Summary = summary };

    /// <summary>A success carrying <paramref name="value"/> as JSON data; a string value is also the summary.</summary>
    public static BrinoRexToolResult SuccessFromValue(string name, object? value)
    {
        if (value is null)
            return Success(name, summary: null);
        // A value that is already a tool result is returned with only an empty tool name filled
        // in.
        if (value is BrinoRexToolResult result)
            return result with { ToolName = string.IsNullOrEmpty(result.ToolName) ? name : result.ToolName };

        // A JsonNode is used as it is; any other value is serialized by its runtime type, so a
        // derived type's extra properties are included.
        JsonNode? data = value as JsonNode ?? JsonSerializer.SerializeToNode(value, value.GetType(), ValueJson);
        // Only strings and simple scalars get a summary, written in invariant culture: 2.5 becomes
        // "2.5", true becomes "True" and an enum becomes its member name. Other objects return
        // data with no summary.
        var summary = value switch
        {
            string text => text,
            bool or int or long or double or float or decimal or Enum => Convert.ToString(value, CultureInfo.InvariantCulture),
            _ => null,
        };
        return new BrinoRexToolResult(string.Empty, name, true) { Summary = summary, Data = data };
    }

    public static BrinoRexToolResult Failure(string name, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Reflection wraps a thrown exception in TargetInvocationException; unwrapping one level
        // lets the message and code describe the real error.
        var inner = exception is System.Reflection.TargetInvocationException { InnerException: { } ie } ? ie : exception;
        // ArgumentException and its subclasses, including those Coerce throws, map to
        // "InvalidArguments". OperationCanceledException and its subclasses map to "Cancelled".
        return new BrinoRexToolResult(string.Empty, name, false)
        {
            Error = inner.Message,
            ErrorCode = inner switch
            {
                ArgumentException or FormatException or InvalidCastException or JsonException => "InvalidArguments",
                OperationCanceledException => "Cancelled",
                _ => "ExecutionFailed",
            },
        };
    }

    /// <summary>
    /// These overloads let callers finish any Task or ValueTask. The non-generic forms return a
    /// plain success, the generic forms pass the awaited value through SuccessFromValue, and an
    /// exception from the task propagates.
    /// </summary>
    public static async Task<BrinoRexToolResult> CompleteAsync(string name, Task task)
    {
        await task.ConfigureAwait(false);
        return Success(name, summary: null);
    }

    public static async Task<BrinoRexToolResult> CompleteAsync<T>(string name, Task<T> task) =>
        SuccessFromValue(name, await task.ConfigureAwait(false));

    public static async Task<BrinoRexToolResult> CompleteAsync(string name, ValueTask task)
    {
        await task.ConfigureAwait(false);
        return Success(name, summary: null);
    }

    public static async Task<BrinoRexToolResult> CompleteAsync<T>(string name, ValueTask<T> task) =>
        SuccessFromValue(name, await task.ConfigureAwait(false));

    /// <summary>
    /// An [SxAgentInteractive] type is a catalog entry: its controls are run through the interactive
    /// surface, so invoking the entry itself only reports that.
    /// </summary>
    public static ValueTask<BrinoRexToolResult> InteractiveCatalogPlaceholder(string name) =>
        new(new BrinoRexToolResult(string.Empty, name, false)
        {
            Error = $"'{name}' is an interactive surface; call one of its press-* or set-* capabilities instead.",
            ErrorCode = "NotInvocable",
        });

    private static bool TryGet(IReadOnlyDictionary<string, object?> args, string name, out object? value)
    {
        // An exact key lookup is tried first. The case-insensitive scan then lets "Count" find
        // "count" even in a dictionary with an ordinal comparer.
        if (args.TryGetValue(name, out value))
            return true;
        foreach (var pair in args)
        {
            if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                value = pair.Value;
                return true;
            }
        }
        value = null;
        return false;
    }

    /// <summary>
    /// Undefined is what a default JsonElement reports, so it is treated like a JSON null.
    /// </summary>
    private static bool IsNull(object? raw) => raw switch
    {
        null => true,
        JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => true,
        _ => false,
    };

    /// <summary>Converts a raw argument (CLR value, <see cref="JsonElement"/> or <see cref="JsonNode"/>) to <typeparamref name="T"/>.</summary>
    public static T Coerce<T>(object? raw, string name)
    {
        // Nullable targets are converted as their underlying type, so an int? parameter is parsed
        // as int and the boxed result casts back to int?.
        var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        try
        {
            return (T)CoerceTo(raw, target)!;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or JsonException or ArgumentException)
        {
            // For example: "Argument 'count' is not a valid Int32: …", with the original exception
            // kept as the inner exception.
            throw new ArgumentException($"Argument '{name}' is not a valid {target.Name}: {ex.Message}", name, ex);
        }
    }

    private static object? CoerceTo(object? raw, Type target)
    {
        if (raw is null)
            return null;
        // A CLR value already of the target type passes through untouched; JSON values always go
        // through conversion.
        if (target.IsInstanceOfType(raw) && raw is not JsonElement && raw is not JsonNode)
            return raw;

        // A JsonNode is turned into a JsonElement so that one branch handles both JSON forms.
        if (raw is JsonNode node)
            raw = JsonSerializer.SerializeToElement(node);

        if (raw is JsonElement element)
        {
            // For a string target, a JSON string gives its text and any other kind gives its raw
            // JSON: 42 becomes "42" and an object becomes its JSON text.
            if (target == typeof(string))
                return element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText();
            // Clone detaches the element from its backing document so it stays valid after that
            // document is released.
            if (target == typeof(JsonElement))
                return element.Clone();
            // Enums read from either a JSON string or a JSON number's text, and both go through
            // ParseEnum.
            if (target.IsEnum)
                return ParseEnum(target, element.ValueKind == JsonValueKind.String ? element.GetString()! : element.GetRawText());
            // A JSON string bound for a scalar is retried as a CLR string: "42" for an int reaches
            // Convert.ChangeType and gives 42.
            if (element.ValueKind == JsonValueKind.String && target != typeof(string) && IsScalar(target))
                return CoerceTo(element.GetString(), target);
            // Any other JSON, such as objects, arrays or numbers for numeric types, is
            // deserialized with the web options.
            return element.Deserialize(target, ValueJson);
        }

        // CLR values for enums, Guid, DateTimeOffset and TimeSpan are parsed from their invariant
        // text.
        if (target.IsEnum)
            return ParseEnum(target, Convert.ToString(raw, CultureInfo.InvariantCulture)!);
        if (target == typeof(Guid))
            return Guid.Parse(Convert.ToString(raw, CultureInfo.InvariantCulture)!);
        if (target == typeof(DateTimeOffset))
            return DateTimeOffset.Parse(Convert.ToString(raw, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture);
        if (target == typeof(TimeSpan))
            return TimeSpan.Parse(Convert.ToString(raw, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture);
        // A string is trimmed before parsing, so " true " gives true; bool.Parse ignores case.
        if (target == typeof(bool) && raw is string flag)
            return bool.Parse(flag.Trim());
        if (target == typeof(string))
            return Convert.ToString(raw, CultureInfo.InvariantCulture);
        // Simple conversions go through Convert.ChangeType: a long 5 becomes an int 5, and a value
        // too large throws OverflowException, which Coerce rewraps.
        if (raw is IConvertible && IsScalar(target))
            return Convert.ChangeType(raw, target, CultureInfo.InvariantCulture);
        // As a last resort the value is round-tripped through JSON into the target type.
        return JsonSerializer.SerializeToElement(raw, raw.GetType(), ValueJson).Deserialize(target, ValueJson);
    }

    /// <summary>
    /// Enums, Guid, DateTimeOffset, DateTime and TimeSpan count as scalars alongside the primitives
    /// and decimal.
    /// </summary>
    private static bool IsScalar(Type type) =>
        type.IsPrimitive || type == typeof(decimal) || type == typeof(Guid) || type == typeof(DateTimeOffset)
        || type == typeof(DateTime) || type == typeof(TimeSpan) || type.IsEnum;

    private static object ParseEnum(Type target, string text)
    {
        // Whitespace and quotes are stripped, so the raw JSON text "\"Dark\"" is read as Dark.
        var trimmed = text.Trim().Trim('"');
        // IsDefined rejects numbers that parse but match no member, so "7" fails unless some
        // member has the value 7.
        if (Enum.TryParse(target, trimmed, ignoreCase: true, out var parsed) && Enum.IsDefined(target, parsed!))
            return parsed!;
        // Kebab or snake spellings ("light-mode") match member names without separators.
        var compact = trimmed.Replace("-", string.Empty).Replace("_", string.Empty);
        // After separators are removed, "light-mode" becomes "lightmode" and matches a member
        // named LightMode, ignoring case.
        foreach (var member in Enum.GetNames(target))
        {
            if (string.Equals(member, compact, StringComparison.OrdinalIgnoreCase))
                return Enum.Parse(target, member);
        }
        // The error message lists every member name, so the caller sees the accepted values.
        throw new ArgumentException($"'{text}' is not one of: {string.Join(", ", Enum.GetNames(target))}.");
    }
}
