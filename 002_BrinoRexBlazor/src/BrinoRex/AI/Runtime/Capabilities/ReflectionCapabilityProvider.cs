/*
 * Turns an owner type's marked public methods and readable properties into capability descriptors,
 * built on first request and then cached. An action's Invoke reads each parameter from the
 * argument dictionary through GeneratedCapabilitySupport, calls the method by reflection, awaits
 * any Task or ValueTask and wraps the outcome. A state's Invoke reads the property. The owner is
 * supplied at invoke time, and a null owner works only for static members. Exceptions never leave
 * either Invoke and become failed results instead.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.AI.Runtime.Capabilities;

/// <summary>
/// Builds capability descriptors for a type by reflection over its [SxAgentAction] methods and
/// [SxAgentState] properties: the same names and schemas the capability generator emits. The
/// descriptors are unbound: <see cref="BrinoRexAgentCapabilityDescriptor.Invoke"/> takes the owner.
/// </summary>
public sealed class ReflectionCapabilityProvider : IBrinoRexAgentCapabilityProvider
{
    private readonly Type _ownerType;
    private readonly BrinoRexAgentCapabilityActivation _activation;
    /// <summary>
    /// Filled lazily without a lock, so two threads calling at once may each build a list; the
    /// lists are equivalent and one of them is kept.
    /// </summary>
    private IReadOnlyList<BrinoRexAgentCapabilityDescriptor>? _cache;

    public ReflectionCapabilityProvider(Type ownerType, BrinoRexAgentCapabilityActivation activation)
    {
        _ownerType = ownerType ?? throw new ArgumentNullException(nameof(ownerType));
        _activation = activation ?? throw new ArgumentNullException(nameof(activation));
    }

    public IReadOnlyList<BrinoRexAgentCapabilityDescriptor> GetCapabilities() => _cache ??= Build();

    private IReadOnlyList<BrinoRexAgentCapabilityDescriptor> Build()
    {
        var result = new List<BrinoRexAgentCapabilityDescriptor>();
        // An ignore attribute on the type hides every member, giving an empty list.
        if (_ownerType.GetCustomAttribute<SxAgentIgnoreAttribute>() is not null)
            return result;

        // Without DeclaredOnly, public instance members inherited from base types are included
        // too.
        const BindingFlags Flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
        // Sorting by metadata token gives a stable order across calls instead of reflection's
        // unspecified one.
        foreach (var method in _ownerType.GetMethods(Flags).OrderBy(m => m.MetadataToken))
        {
            // A method needs the action attribute and must not carry the ignore attribute.
            if (method.GetCustomAttribute<SxAgentActionAttribute>() is not { } action
                || method.GetCustomAttribute<SxAgentIgnoreAttribute>() is not null)
                continue;
            result.Add(BuildAction(method, action));
        }

        foreach (var property in _ownerType.GetProperties(Flags).OrderBy(p => p.MetadataToken))
        {
            // Properties without a getter are skipped, since a state capability only reads.
            if (property.GetCustomAttribute<SxAgentStateAttribute>() is not { } state
                || property.GetCustomAttribute<SxAgentIgnoreAttribute>() is not null
                || property.GetMethod is null)
                continue;
            result.Add(BuildState(property, state));
        }

        return result;
    }

    private BrinoRexAgentCapabilityDescriptor BuildAction(MethodInfo method, SxAgentActionAttribute action)
    {
        // The attribute's name wins; otherwise the kebab-case form of the method name is used.
        var name = action.Name ?? BrinoRexAgentCapabilityNaming.ToKebab(method.Name);
        var parameters = method.GetParameters();
        // Only a CancellationToken in the last position is kept out of the arguments. For
        // Search(string query, int limit = 10, CancellationToken ct), the inputs are query and
        // limit.
        var hasToken = parameters.Length > 0 && parameters[^1].ParameterType == typeof(CancellationToken);
        var inputs = hasToken ? parameters[..^1] : parameters;
        // High or Critical risk sets both RequiresPermission and user-visible confirmation; the
        // tool form then requires permission either way.
        var high = action.Risk is BrinoRexToolRiskLevel.High or BrinoRexToolRiskLevel.Critical;

        // A read-only action whose side effect is Unknown is reported as Read, while an explicit
        // side effect is kept as given. Idempotence simply follows ReadOnly.
        return new BrinoRexAgentCapabilityDescriptor(
            Name: name,
            Description: action.Description,
            Kind: BrinoRexAgentCapabilityKind.Action,
            ParametersSchema: BuildSchema(inputs),
            Domain: action.Domain,
            Risk: action.Risk,
            RequiresPermission: high,
            Activation: _activation)
        {
            IsReadOnly = action.ReadOnly,
            Semantics = new BrinoRexAgentCapabilitySemantics
            {
                SideEffect = action.ReadOnly && action.SideEffect == BrinoRexAgentSideEffect.Unknown ? BrinoRexAgentSideEffect.Read : action.SideEffect,
                IsIdempotent = action.ReadOnly,
                RequiresUserVisibleConfirmation = high,
            },
            Invoke = (owner, args, ct) => InvokeMethodAsync(name, method, inputs, hasToken, owner, args, ct),
        };
    }

    private BrinoRexAgentCapabilityDescriptor BuildState(PropertyInfo property, SxAgentStateAttribute state)
    {
        // The name comes from the attribute, or from the kebab-case form of the property name.
        var name = state.Name ?? BrinoRexAgentCapabilityNaming.ToKebab(property.Name);
        // State capabilities take no parameters, are low risk and read-only, and never require
        // permission.
        return new BrinoRexAgentCapabilityDescriptor(
            Name: name,
            Description: state.Description,
            Kind: BrinoRexAgentCapabilityKind.State,
            ParametersSchema: null,
            Domain: state.Domain,
            Risk: BrinoRexToolRiskLevel.Low,
            RequiresPermission: false,
            Activation: _activation)
        {
            IsReadOnly = true,
            Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.Read, IsIdempotent = true },
            Invoke = (owner, _, _) =>
            {
                try
                {
                    // A static getter needs no owner. An instance getter with a null owner throws
                    // here, and the catch turns that into an "ExecutionFailed" result.
                    var target = property.GetMethod!.IsStatic ? null : owner ?? throw new InvalidOperationException("capability owner unavailable");
                    // The value goes through SuccessFromValue, so a string property also becomes
                    // the summary. A throwing getter arrives wrapped in TargetInvocationException,
                    // which Failure unwraps.
                    return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue(name, property.GetValue(target)));
                }
                catch (Exception ex)
                {
                    return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.Failure(name, ex));
                }
            },
        };
    }

    private static async ValueTask<BrinoRexToolResult> InvokeMethodAsync(
        string name,
        MethodInfo method,
        ParameterInfo[] inputs,
        bool hasToken,
        object? owner,
        IReadOnlyDictionary<string, object?> args,
        CancellationToken cancellationToken)
    {
        try
        {
            // As for state capabilities, an instance method with a null owner becomes an
            // "ExecutionFailed" result through the catch below.
            var target = method.IsStatic ? null : owner ?? throw new InvalidOperationException("capability owner unavailable");
            // The array holds one slot per input plus one for the token, which always goes last to
            // match the method signature.
            var values = new object?[inputs.Length + (hasToken ? 1 : 0)];
            for (var i = 0; i < inputs.Length; i++)
                values[i] = ReadArgument(inputs[i], args);
            if (hasToken)
                values[^1] = cancellationToken;

            // An exception thrown synchronously by the method arrives wrapped in
            // TargetInvocationException; Failure unwraps it.
            var returned = method.Invoke(target, values);
            switch (returned)
            {
                // This case also matches Task<T>. An async method declared as returning Task may
                // return an object whose runtime type is the generic Task<VoidTaskResult>, so that
                // Result is not reported as data.
                case Task task:
                    await task.ConfigureAwait(false);
                    var resultProperty = task.GetType().IsGenericType ? task.GetType().GetProperty("Result") : null;
                    var value = resultProperty is not null && resultProperty.PropertyType.Name != "VoidTaskResult" ? resultProperty.GetValue(task) : null;
                    // A null result, or a Task without one, yields a plain success with no data.
                    return value is null ? GeneratedCapabilitySupport.Success(name, summary: null) : GeneratedCapabilitySupport.SuccessFromValue(name, value);
                // A non-generic ValueTask arrives boxed and is matched here; it has no value to
                // report.
                case ValueTask valueTask:
                    await valueTask.ConfigureAwait(false);
                    return GeneratedCapabilitySupport.Success(name, summary: null);
                // A boxed ValueTask<T> is not a ValueTask, so it is recognised by its generic
                // definition instead.
                case not null when returned.GetType().IsGenericType && returned.GetType().GetGenericTypeDefinition() == typeof(ValueTask<>):
                    // The nameof only supplies the name "AsTask"; the method is looked up on the
                    // actual closed type, and the resulting Task is awaited so its Result can be
                    // read by reflection.
                    var asTask = (Task)returned.GetType().GetMethod(nameof(ValueTask<int>.AsTask))!.Invoke(returned, null)!;
                    await asTask.ConfigureAwait(false);
                    return GeneratedCapabilitySupport.SuccessFromValue(name, asTask.GetType().GetProperty("Result")!.GetValue(asTask));
                default:
                    // Synchronous methods: void gives a plain success; any other return value,
                    // null included, goes through SuccessFromValue.
                    return method.ReturnType == typeof(void)
                        ? GeneratedCapabilitySupport.Success(name, summary: null)
                        : GeneratedCapabilitySupport.SuccessFromValue(name, returned);
            }
        }
        catch (Exception ex)
        {
            // Every exception is converted here, including one from an awaited task; cancellation
            // maps to "Cancelled".
            return GeneratedCapabilitySupport.Failure(name, ex);
        }
    }

    private static object? ReadArgument(ParameterInfo parameter, IReadOnlyDictionary<string, object?> args)
    {
        // A parameter with a default uses CoerceArgument and any other parameter uses
        // CoerceRequired, each closed over the parameter's declared type.
        var coerce = typeof(GeneratedCapabilitySupport).GetMethod(
            parameter.HasDefaultValue ? nameof(GeneratedCapabilitySupport.CoerceArgument) : nameof(GeneratedCapabilitySupport.CoerceRequired))!
            .MakeGenericMethod(parameter.ParameterType);
        // A default reported as DBNull is passed on as null.
        var call = parameter.HasDefaultValue
            ? new object?[] { args, parameter.Name!, parameter.DefaultValue is DBNull ? null : parameter.DefaultValue }
            : new object?[] { args, parameter.Name! };
        try
        {
            return coerce.Invoke(null, call);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            // Rethrowing the inner exception gives InvokeMethodAsync the original
            // ArgumentException, so Failure maps it by its own type.
            throw ex.InnerException;
        }
    }

    /// <summary>JSON schema of the inputs, as the generator writes it.</summary>
    internal static JsonObject BuildSchema(IEnumerable<ParameterInfo> inputs)
    {
        // Builds {"type":"object","properties":{…},"required":[…]} keyed by parameter name.
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var parameter in inputs)
        {
            // Nullable is unwrapped, so an int? parameter is described as "integer".
            var type = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
            JsonObject schema;
            if (type.IsEnum)
            {
                // An enum is described as a string limited to its member names, which ParseEnum
                // accepts ignoring case.
                var names = new JsonArray();
                foreach (var member in Enum.GetNames(type))
                    names.Add(member);
                schema = new JsonObject { ["type"] = "string", ["enum"] = names };
            }
            else
            {
                schema = new JsonObject { ["type"] = JsonTypeOf(type) };
            }

            properties[parameter.Name!] = schema;
            // A parameter is required only when it has no default and is not Nullable<T>. So
            // string query is required, while int? page and int limit = 10 are optional.
            if (!parameter.HasDefaultValue && Nullable.GetUnderlyingType(parameter.ParameterType) is null)
                required.Add(parameter.Name!);
        }

        // The required array is always present, and it is empty when every input is optional.
        return new JsonObject { ["type"] = "object", ["properties"] = properties, ["required"] = required };
    }

    /// <summary>
    /// Only the listed types get a specific type. Everything else, such as Guid, DateTime, sbyte,
    /// uint, lists and objects, is described as "string".
    /// </summary>
    private static string JsonTypeOf(Type type)
    {
        if (type == typeof(bool)) return "boolean";
        if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)) return "integer";
        if (type == typeof(double) || type == typeof(float) || type == typeof(decimal)) return "number";
        return "string";
    }
}
