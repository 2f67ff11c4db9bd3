/*
 * Resolves a path, with an optional query string, to a routable component and renders the match or
 * a fallback. It scans the given assemblies for public, non-abstract component types that carry
 * RouteAttribute. On each parameter change OnParametersSet calls BuildRouteEntries, which returns
 * a sorted route list cached statically per assembly set. It then calls MatchRoute, which walks
 * that list in order and lets TryMatchRoute compare segments, parse constrained placeholders and
 * fill query-bound properties from ParseQueryValues. BuildRenderTree renders the Found template,
 * or SxRouteContent when no template is given, and otherwise NotFound; TryResolveRouteDescriptor
 * runs the same lookup without a component instance.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using System.Reflection;

namespace BrinoRex.Blazor.Components
{
    /// <summary>
    /// Route component that supports passing AppAssembly via a regular parameter.
    /// This works around Blazor's restriction preventing Router.AppAssembly from being
    /// assigned via a compiled RenderFragment.
    /// </summary>
    public class SxRouteView : ComponentBase
    {
        /// <summary>
        /// The route path to match against. If null, the root path is matched.
        /// </summary>
        [Parameter]
        public string? Path { get; set; }

        /// <summary>
        /// The app's assembly for discovering component routes.
        /// This is a regular parameter (not inside a RenderFragment) so it can be set properly.
        /// </summary>
        [Parameter]
        public Assembly? AppAssembly { get; set; }

        /// <summary>
        /// Additional assemblies to search for routable components.
        /// </summary>
        [Parameter]
        public IEnumerable<Assembly>? AdditionalAssemblies { get; set; }

        /// <summary>
        /// Optional default layout type.
        /// </summary>
        [Parameter]
        public Type? DefaultLayout { get; set; }
        /// <summary>
        /// When not null, this value is cascaded under the name "SxRouteComponentKey" around the
        /// Found content, or handed to SxRouteContent when Found is absent; it plays no part in
        /// matching.
        /// </summary>
        [Parameter]
        public object? ComponentKey { get; set; }

        /// <summary>
        /// Content shown when a route matches.
        /// If provided, this replaces the default RouteView rendering.
        /// </summary>
        [Parameter]
        public RenderFragment<Microsoft.AspNetCore.Components.RouteData>? Found { get; set; }

        /// <summary>
        /// Content shown when no route matches (fallback).
        /// </summary>
        [Parameter]
        public RenderFragment? NotFound { get; set; }

        /// <summary>
        /// Match result for the current Path; null means NotFound is rendered. It is assigned only
        /// in OnParametersSet.
        /// </summary>
        private RouteData? _routeData;
        /// <summary>
        /// Path and assembly of the last resolution; OnParametersSet skips matching when both are
        /// unchanged. AdditionalAssemblies is not part of this check.
        /// </summary>
        private string? _lastPath;
        private Assembly? _lastAppAssembly;
        /// <summary>
        /// Shared by every instance and by TryResolveRouteDescriptor, and entries are never
        /// removed. GetOrAdd may run the factory more than once under concurrent first use, but
        /// only one list is stored per key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<RouteEntry>> _routeCache = new(StringComparer.Ordinal);

        /// <summary>
        /// Resolves the route for a relative path and returns the matching route template.
        /// </summary>
        internal static bool TryResolveRouteDescriptor(
            string pathAndQuery,
            Assembly appAssembly,
            IEnumerable<Assembly>? additionalAssemblies,
            out RouteDescriptor descriptor)
        {
            // Uses the same cached, sorted route list as rendering, so the descriptor names the
            // component a render of this path would pick.
            var routes = BuildRouteEntries(appAssembly, additionalAssemblies);
            var match = MatchRoute(pathAndQuery, routes);

            if (match is { } resolved)
            {
                // Query values are parsed during matching, but only the template, component type
                // and parameter flag are returned here.
                descriptor = new RouteDescriptor(resolved.Template, resolved.ComponentType, resolved.HasParameters);
                return true;
            }

            // On no match the descriptor is default, with null Template and ComponentType.
            descriptor = default;
            return false;
        }

        /// <summary>
        /// Each call site has its own fixed sequence number so the renderer can pair frames across
        /// renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Without an assembly there is nothing to search, so the fallback is shown even if
            // Path would match.
            if (AppAssembly is null)
            {
                __builder.AddContent(0, NotFound);
            }
            else if (_routeData is not null)
            {
                if (Found is not null)
                {
                    if (ComponentKey is not null)
                    {
                        __builder.OpenComponent<CascadingValue<object>>(1);
                        __builder.AddComponentParameter(2, "Name", "SxRouteComponentKey");
                        __builder.AddComponentParameter(3, "Value", ComponentKey);
                        // The Found fragment is rendered inside the cascading value's child
                        // content so the key reaches every component it creates.
                        __builder.AddComponentParameter(4, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) =>
                        {
                            __builder2.AddContent(5, Found(_routeData));
                        }));
                        __builder.CloseComponent();
                    }
                    else
                    {
                        // Without a key the Found fragment is rendered directly, with no cascading
                        // wrapper.
                        __builder.AddContent(6, Found(_routeData));
                    }
                }
                else
                {
                    // With no Found template, SxRouteContent receives the route data, layout and
                    // key and renders the matched component itself.
                    __builder.OpenComponent(7, typeof(SxRouteContent));
                    __builder.AddComponentParameter(8, nameof(SxRouteContent.RouteData), RuntimeHelpers.TypeCheck(_routeData));
                    __builder.AddComponentParameter(9, nameof(SxRouteContent.DefaultLayout), RuntimeHelpers.TypeCheck(DefaultLayout));
                    __builder.AddComponentParameter(10, nameof(SxRouteContent.ComponentKey), RuntimeHelpers.TypeCheck(ComponentKey));
                    __builder.CloseComponent();
                }
            }
            else
            {
                // A non-null AppAssembly with no matching route falls through to NotFound.
                __builder.AddContent(11, NotFound);
            }
        }

        /// <summary>
        /// Runs after every parameter set and before BuildRenderTree, so _routeData is current when
        /// rendering.
        /// </summary>
        protected override void OnParametersSet()
        {
            // Clearing the last-seen values forces a fresh match once an assembly is supplied
            // again, even for the same path.
            if (AppAssembly is null)
            {
                _routeData = null;
                _lastPath = null;
                _lastAppAssembly = null;
                return;
            }

            // Path includes any query string, so "/items?page=2" and "/items?page=3" count as
            // different and re-run matching.
            if (Path == _lastPath && AppAssembly == _lastAppAssembly)
            {
                return;
            }

            _lastPath = Path;
            _lastAppAssembly = AppAssembly;
            // Repeated calls for one assembly set hit the static cache; only the first builds the
            // list by reflection.
            var routes = BuildRouteEntries(AppAssembly, AdditionalAssemblies);
            var match = MatchRoute(Path, routes);

            if (match is not null)
            {
                // Route values and query-bound property values share one dictionary, which becomes
                // the route values of the RouteData.
                _routeData = new RouteData(match.Value.ComponentType, match.Value.Parameters);
            }
            else
            {
                _routeData = null;
            }
        }

        /// <summary>
        /// Example: " items/5/?x=1#top" is trimmed, loses "#top", then "?x=1", giving "items/5/",
        /// which NormalizeSlashes turns into "/items/5". Null, empty or blank input maps to the
        /// root "/".
        /// </summary>
        private static string NormalizePath(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "/";
            }

            var path = value.Trim();
            // The fragment is cut before the query so a "?" inside the fragment is not taken as
            // the start of a query.
            var hashIndex = path.IndexOf('#');
            if (hashIndex >= 0)
            {
                path = path.Substring(0, hashIndex);
            }

            var queryIndex = path.IndexOf('?');
            if (queryIndex >= 0)
            {
                path = path.Substring(0, queryIndex);
            }

            return NormalizeSlashes(path);
        }

        private static List<RouteEntry> BuildRouteEntries(Assembly appAssembly, IEnumerable<Assembly>? additionalAssemblies)
        {
            // Distinct drops an assembly listed twice, including appAssembly repeated in the
            // extras, so its routes are not added twice.
            var assemblies = new List<Assembly> { appAssembly };

            if (additionalAssemblies is not null)
            {
                assemblies.AddRange(additionalAssemblies);
            }
            var distinctAssemblies = assemblies.Distinct().ToList();
            // Names are sorted so the key does not depend on the order the assemblies are passed
            // in; {A, B} and {B, A} share one entry.
            var cacheKey = string.Join(
                "|",
                distinctAssemblies.Select(a => a.FullName).OrderBy(n => n));

            return _routeCache.GetOrAdd(cacheKey, _ => CreateRouteEntries(distinctAssemblies));
        }

        private static List<RouteEntry> CreateRouteEntries(IReadOnlyList<Assembly> distinctAssemblies)
        {
            var routes = new List<RouteEntry>();

            foreach (var assembly in distinctAssemblies)
            {
                // ExportedTypes yields public types only, so routes on internal components are not
                // found.
                var componentTypes = assembly.ExportedTypes;
                foreach (var type in componentTypes)
                {
                    // Abstract types and types that do not implement IComponent are skipped even
                    // if they carry RouteAttribute.
                    if (type.IsAbstract || !typeof(IComponent).IsAssignableFrom(type))
                    {
                        continue;
                    }

                    // A component with several RouteAttribute entries gets one RouteEntry per
                    // template, all with the same component type.
                    var attributes = type.GetCustomAttributes<RouteAttribute>();
                    foreach (var attribute in attributes)
                    {
                        // Example: the template " items/{id:int}/ " becomes "/items/{id:int}" with
                        // segments ["items", "{id:int}"], while "/" gives an empty segment array.
                        var template = NormalizeSlashes(attribute.Template.Trim());
                        var segments = template.Split('/', StringSplitOptions.RemoveEmptyEntries);
                        // Any brace marks the route as parameterised, which places it behind all
                        // literal routes in the sort below.
                        var hasParameters = template.Contains('{', StringComparison.Ordinal);
                        // Query descriptors are read by reflection once per template while the
                        // list is built, not on each match.
                        routes.Add(new RouteEntry(template, type, segments, hasParameters, BuildQueryParameterDescriptors(type)));
                    }
                }
            }

            // Literal routes come before templates with parameters, so "/items/new" is tried
            // before "/items/{id}". Within each group longer templates come first, then those with
            // fewer parameter segments. List.Sort is not stable, so remaining ties have no fixed order.
            routes.Sort((a, b) =>
            {
                if (a.HasParameters != b.HasParameters)
                {
                    return a.HasParameters ? 1 : -1;
                }

                var lengthOrder = b.Segments.Length.CompareTo(a.Segments.Length);
                if (lengthOrder != 0)
                {
                    return lengthOrder;
                }

                // Example: with both at two segments, "/a/{x}" (one placeholder) sorts before
                // "/{a}/{x}" (two).
                return a.Segments.Count(s => s.StartsWith('{')).CompareTo(b.Segments.Count(s => s.StartsWith('{')));
            });

            return routes;
        }

        private static RouteMatch? MatchRoute(string? pathAndQuery, List<RouteEntry> routes)
        {
            // The path part drops query and fragment; the query is parsed separately from the same
            // raw string.
            var normalizedPath = NormalizePath(pathAndQuery);
            var queryValues = ParseQueryValues(pathAndQuery);
            // Path segments are percent-decoded before comparison, so "/my%20page" matches a
            // literal "my page"; template segments are not decoded. Uri.UnescapeDataString leaves
            // "+" as a plus sign.
            var pathSegments = normalizedPath.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString)
                .ToArray();

            // The first route that matches wins, so the sort order of the cached list decides
            // between overlapping templates.
            foreach (var route in routes)
            {
                var match = TryMatchRoute(pathSegments, queryValues, route);
                if (match is not null)
                {
                    return match;
                }
            }

            return null;
        }

        private static RouteMatch? TryMatchRoute(string[] pathSegments, IReadOnlyDictionary<string, IReadOnlyList<string>> queryValues, RouteEntry route)
        {
            // A path matches a template with the same number of non-empty segments, or fewer when
            // every missing template segment is an optional parameter.
            if (pathSegments.Length > route.Segments.Length
                || route.Segments.Skip(pathSegments.Length).Any(s => !s.EndsWith("?}", StringComparison.Ordinal)))
            {
                // Example: path ["items"] against ["items", "{id?}"] passes, against ["items",
                // "{id}"] fails, and ["a","b","c"] against any two-segment template fails. An
                // omitted optional parameter is absent from the parameter dictionary.
                return null;
            }

            // Keys ignore case, and this comparer also decides whether a query-bound property
            // counts as already supplied by the path.
            var parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < pathSegments.Length; i++)
            {
                var templateSegment = route.Segments[i];
                var actualSegment = pathSegments[i];

                if (templateSegment.StartsWith('{') && templateSegment.EndsWith('}'))
                {
                    // Example: "{id:int?}" loses its braces and optional marker to become
                    // "id:int", giving name "id" and constraint "int".
                    var placeholder = templateSegment[1..^1].TrimEnd('?');
                    var constraintIndex = placeholder.IndexOf(':');
                    var parameterName = constraintIndex >= 0
                        ? placeholder.Substring(0, constraintIndex)
                        : placeholder;
                    var constraint = constraintIndex >= 0
                        ? placeholder[(constraintIndex + 1)..]
                        : null;
                    var value = ParseParameterValue(actualSegment, constraint);
                    // A known constraint that fails to parse rejects this route and MatchRoute
                    // tries the next one; an unknown constraint returns the raw text and so never
                    // rejects.
                    if (value is null && !string.IsNullOrEmpty(constraint))
                    {
                        return null;
                    }

                    parameters[parameterName] = value ?? actualSegment;
                }
                else if (!string.Equals(templateSegment, actualSegment, StringComparison.OrdinalIgnoreCase))
                {
                    // Literal segments compare without case, so "/Items" matches the template
                    // "/items".
                    return null;
                }
            }

            // Query values are applied only after every path segment has matched.
            ApplyQueryParameters(parameters, queryValues, route.QueryParameters);

            return new RouteMatch(route.ComponentType, parameters, route.Template, route.HasParameters);
        }

        /// <summary>
        /// Only public instance properties marked both [Parameter] and SupplyParameterFromQuery get
        /// a descriptor; one with SupplyParameterFromQuery alone takes only a cascading value, which
        /// the framework supplies. The query name is the attribute's Name when it is set and not
        /// blank, otherwise the property name.
        /// </summary>
        private static QueryParameterDescriptor[] BuildQueryParameterDescriptors(Type componentType)
        {
            // GetProperties with these flags also returns inherited public properties, so a base
            // component's query-bound properties are included.
            return componentType
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Select(property => new
                {
                    Property = property,
                    ParameterAttribute = property.GetCustomAttribute<ParameterAttribute>(),
                    QueryAttribute = property.GetCustomAttribute<SupplyParameterFromQueryAttribute>()
                })
                .Where(x => x.ParameterAttribute is not null && x.QueryAttribute is not null)
                .Select(x => new QueryParameterDescriptor(
                    x.Property.Name,
                    string.IsNullOrWhiteSpace(x.QueryAttribute?.Name) ? x.Property.Name : x.QueryAttribute!.Name!,
                    x.Property.PropertyType))
                .ToArray();
        }

        private static void ApplyQueryParameters(
            IDictionary<string, object?> parameters,
            IReadOnlyDictionary<string, IReadOnlyList<string>> queryValues,
            IReadOnlyList<QueryParameterDescriptor> queryParameters)
        {
            foreach (var queryParameter in queryParameters)
            {
                // A path parameter with the same name, compared without case, takes precedence
                // over the query value.
                if (parameters.ContainsKey(queryParameter.PropertyName))
                {
                    continue;
                }

                // A missing key still sets the property, to the type's zero value or null, so it
                // appears in the route values either way.
                if (!queryValues.TryGetValue(queryParameter.QueryName, out var values))
                {
                    parameters[queryParameter.PropertyName] = GetDefaultParameterValue(queryParameter.PropertyType);
                    continue;
                }

                // A key that is present but whose value cannot be converted leaves the property
                // out of the dictionary entirely.
                if (TryConvertQueryValues(values, queryParameter.PropertyType, out var converted))
                {
                    parameters[queryParameter.PropertyName] = converted;
                }
            }
        }

        private static object? GetDefaultParameterValue(Type targetType)
        {
            if (targetType.IsValueType && Nullable.GetUnderlyingType(targetType) is null)
            {
                // Example: int gives 0, bool false, Guid Guid.Empty; int? and reference types give
                // null.
                return Activator.CreateInstance(targetType);
            }

            return null;
        }

        private static bool TryConvertQueryValues(IReadOnlyList<string> values, Type targetType, out object? converted)
        {
            // Arrays take every value for the key in order; any element that fails to convert
            // fails the whole array.
            if (targetType.IsArray)
            {
                converted = ConvertArrayQueryValues(values, targetType);
                return converted is not null;
            }

            // Scalar targets use only the first occurrence, so "?page=2&page=3" binds page to 2.
            var firstValue = values.Count > 0 ? values[0] : null;
            return TryConvertQueryValue(firstValue, targetType, out converted);
        }

        private static object? ConvertArrayQueryValues(IReadOnlyList<string> values, Type targetType)
        {
            var elementType = targetType.GetElementType();
            if (elementType is null)
            {
                return null;
            }

            // Example: "?id=1&id=2" into int[] gives [1, 2], while "?id=1&id=x" yields no value at
            // all.
            var array = Array.CreateInstance(elementType, values.Count);
            for (var i = 0; i < values.Count; i++)
            {
                if (!TryConvertQueryValue(values[i], elementType, out var converted))
                {
                    return null;
                }

                array.SetValue(converted, i);
            }

            return array;
        }

        private static bool TryConvertQueryValue(string? value, Type targetType, out object? converted)
        {
            // Nullable<T> targets are parsed as T, so int? accepts the same text as int.
            var underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;

            // Strings take the decoded value unchanged, including null for "?name" or "?name=".
            if (underlyingType == typeof(string))
            {
                converted = value;
                return true;
            }

            // Blank text is a valid null only for Nullable<T>; for int, "?page=" fails and the
            // property is left out.
            if (string.IsNullOrWhiteSpace(value))
            {
                converted = null;
                return Nullable.GetUnderlyingType(targetType) is not null;
            }

            if (underlyingType.IsEnum)
            {
                try
                {
                    // Names compare without case, so "?sort=desc" parses an enum member named
                    // Desc.
                    converted = Enum.Parse(underlyingType, value, ignoreCase: true);
                    return true;
                }
                catch
                {
                    converted = null;
                    return false;
                }
            }

            // Parse failures and types that Convert.ChangeType cannot produce from a string throw,
            // and the catch turns them into false rather than an exception.
            try
            {
                // These Parse overloads use the invariant culture, so decimal, floating-point and
                // date text is read the same regardless of the current culture.
                converted = underlyingType switch
                {
                    _ when underlyingType == typeof(int) => int.Parse(value, CultureInfo.InvariantCulture),
                    _ when underlyingType == typeof(long) => long.Parse(value, CultureInfo.InvariantCulture),
                    _ when underlyingType == typeof(bool) => bool.Parse(value),
                    _ when underlyingType == typeof(Guid) => Guid.Parse(value),
                    _ when underlyingType == typeof(DateTime) => DateTime.Parse(value, CultureInfo.InvariantCulture),
                    _ when underlyingType == typeof(decimal) => decimal.Parse(value, CultureInfo.InvariantCulture),
                    _ when underlyingType == typeof(double) => double.Parse(value, CultureInfo.InvariantCulture),
                    _ when underlyingType == typeof(float) => float.Parse(value, CultureInfo.InvariantCulture),
                    _ => Convert.ChangeType(value, underlyingType, CultureInfo.InvariantCulture)
                };
                return true;
            }
            catch
            {
                converted = null;
                return false;
            }
        }

        private static Dictionary<string, IReadOnlyList<string>> ParseQueryValues(string? pathAndQuery)
        {
            // Keys ignore case, so "?Page=1&page=2" gives one key with both values.
            var queryValues = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(pathAndQuery))
            {
                return queryValues;
            }

            var value = pathAndQuery.Trim();

            var hashIndex = value.IndexOf('#');
            if (hashIndex >= 0)
            {
                value = value.Substring(0, hashIndex);
            }

            var queryIndex = value.IndexOf('?');
            // A missing "?" or one at the very end yields an empty dictionary.
            if (queryIndex < 0 || queryIndex == value.Length - 1)
            {
                return queryValues;
            }

            var queryString = value[(queryIndex + 1)..];
            // Empty pairs from "&&" or a trailing "&" are dropped.
            var segments = queryString.Split('&', StringSplitOptions.RemoveEmptyEntries);

            foreach (var segment in segments)
            {
                // Splits at the first "=", so "a=1=2" gives key "a" and value "1=2"; a pair
                // without "=" gets a null value.
                var separatorIndex = segment.IndexOf('=');
                var keyPart = separatorIndex >= 0 ? segment[..separatorIndex] : segment;
                var valuePart = separatorIndex >= 0 ? segment[(separatorIndex + 1)..] : string.Empty;

                // Decoding happens after splitting, so an encoded "%26" or "%3D" stays inside its
                // key or value.
                var decodedKey = Uri.UnescapeDataString(keyPart);
                var decodedValue = string.IsNullOrEmpty(valuePart) ? null : Uri.UnescapeDataString(valuePart);

                // Pairs with a blank key, such as "?=5", are ignored.
                if (string.IsNullOrWhiteSpace(decodedKey))
                {
                    continue;
                }

                if (queryValues.TryGetValue(decodedKey, out var existingValues))
                {
                    // The stored list is copied and replaced, keeping the values in the order they
                    // appear in the query.
                    var mergedValues = existingValues.ToList();
                    mergedValues.Add(decodedValue);
                    queryValues[decodedKey] = mergedValues;
                }
                else
                {
                    queryValues[decodedKey] = [decodedValue];
                }
            }

            return queryValues;
        }

        private static object? ParseParameterValue(string value, string? constraint)
        {
            // Without a constraint the raw segment is the value, so the result is never null here.
            if (string.IsNullOrEmpty(constraint))
            {
                return value;
            }

            // Constraint names compare without case. Example: {id:int} with "42" yields a boxed
            // int 42 and with "4x" yields null; datetime text is read with the invariant culture.
            return constraint.ToLowerInvariant() switch
            {
                "int" => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue) ? intValue : null,
                "long" => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var longValue) ? longValue : null,
                "bool" => bool.TryParse(value, out var boolValue) ? boolValue : null,
                "guid" => Guid.TryParse(value, out var guidValue) ? guidValue : null,
                "datetime" => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateTimeValue) ? dateTimeValue : null,
                "decimal" => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var decimalValue) ? decimalValue : null,
                "double" => double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var doubleValue) ? doubleValue : null,
                "float" => float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var floatValue) ? floatValue : null,
                _ => value
            };
        }

        /// <summary>
        /// Adds a leading slash and drops one trailing slash. A route template goes through this
        /// alone, so its optional markers such as "{id?}" are kept.
        /// </summary>
        private static string NormalizeSlashes(string path)
        {
            // Example: "items/" becomes "/items", and "/" stays "/" because the length check keeps
            // a lone slash. Only one trailing slash is removed, so "items//" becomes "/items/".
            if (!path.StartsWith("/", StringComparison.Ordinal))
            {
                path = "/" + path;
            }

            if (path.Length > 1 && path.EndsWith("/", StringComparison.Ordinal))
            {
                path = path.Substring(0, path.Length - 1);
            }

            return path;
        }

        /// <summary>
        /// Returned by TryResolveRouteDescriptor; HasParameters is true when the template contains
        /// any brace.
        /// </summary>
        internal readonly record struct RouteDescriptor(string Template, Type ComponentType, bool HasParameters);

        /// <summary>
        /// One cached route: the normalized template, its component, its non-empty segments and
        /// that component's query-bound properties.
        /// </summary>
        private record struct RouteEntry(
            string Template,
            Type ComponentType,
            string[] Segments,
            bool HasParameters,
            QueryParameterDescriptor[] QueryParameters);
        /// <summary>
        /// Result of a successful match; Parameters holds path values and query-bound property
        /// values keyed without case.
        /// </summary>
        private record struct RouteMatch(
            Type ComponentType,
            Dictionary<string, object?> Parameters,
            string Template,
            bool HasParameters);
        /// <summary>
        /// Links a component property to the query key it reads and the type its value is converted
        /// to.
        /// </summary>
        private record struct QueryParameterDescriptor(
            string PropertyName,
            string QueryName,
            Type PropertyType);
    }
}
