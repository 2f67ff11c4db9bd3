/*
 * Runs three independent incremental pipelines inside one Roslyn generator. The first finds
 * methods, properties and classes or records carrying the three capability attributes, reduces
 * each match to a string-only OwnerCapture, groups the captures by owner type together with the
 * assembly name, and emits one generated source file. The second takes capability names from the
 * action and state captures and searches the text of non-English Locales JSON additional files,
 * reporting NUIL001 for each name whose desc key is absent. The third resolves every invocation
 * outside a type whose name ends with SystemCapabilityProvider and reports NUIL002 when the called
 * method matches a fixed table of prompt-raising platform APIs.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace BrinoRex.AI.CapabilityGenerator;

/// <summary>
/// The BrinoRex agent capability source generator.
/// <para>
/// It reads the capability metadata authored with the
/// <c>BrinoRex.AI.Abstractions.Capabilities</c> attributes (<c>[SxAgentAction]</c> /
/// <c>[SxAgentState]</c> / <c>[SxAgentInteractive]</c>), groups it per owner type and emits the
/// generated capability providers. It also reports capabilities that lack a localized description
/// in the non-English locale files, and direct platform API calls that bypass the system
/// capability gate.
/// </para>
/// </summary>
[Generator]
public sealed class CapabilityGenerator : IIncrementalGenerator
{
    /// <summary>
    /// Reported by ReportMissingTranslations at Location.None, with {0} the capability name and {1}
    /// an ordinally sorted, comma-separated list of the cultures that lack the key.
    /// </summary>
    static readonly DiagnosticDescriptor MissingTranslation = new(
        id: "NUIL001",
        title: "Agent capability missing localized description",
        messageFormat: "Agent capability '{0}' has no localized description for: {1}. Add \"AgentCapability.{0}.desc\" (and the matching .label) to each listed locale under BrinoRex.Blazor/Resources/Locales so non-English agent users get a translated description.",
        category: "BrinoRex.Localization",
        defaultSeverity: DiagnosticSeverity.Warning,
        isEnabledByDefault: true,
        description: "Every [SxAgentAction]/[SxAgentState] capability should carry a translated description in all supported non-English locales; the English base comes from the attribute's Description.");

    /// <summary>
    /// Reported once per classified call site, with {0} taken from FriendlyApiName, {1} the
    /// capability id and {2} the replacement text chosen by TryClassifyPlatformMethod.
    /// </summary>
    static readonly DiagnosticDescriptor DirectPlatformCapabilityCall = new(
        id: "NUIL002",
        title: "Platform capability call must go through BrinoRex diagnostics gate",
        messageFormat: "Direct platform API '{0}' bypasses BrinoRex system capability policy for '{1}'. Use {2}; migration guide: docs/agents/SYSTEM-CAPABILITY-MIGRATION-GUIDE.md.",
        category: "BrinoRex.Diagnostics",
        defaultSeverity: DiagnosticSeverity.Warning,
        isEnabledByDefault: true,
        description: "Prompt-risk platform APIs must route through BrinoRex system capability providers so unattended diagnostics sessions can fake, fixture, preflight, or fail fast instead of showing OS prompts.");

    /// <inheritdoc />
    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        // Each attribute arm keeps its syntax filter (the expected declaration kind) before the
        // semantic capture, so model extraction only runs on matching declarations.
        IncrementalValuesProvider<OwnerCapture?> actionCaptures =
            context.SyntaxProvider
                .ForAttributeWithMetadataName(
                    "BrinoRex.AI.Abstractions.Capabilities.SxAgentActionAttribute",
                    (node, _) => node is MethodDeclarationSyntax,
                    (ctx, _) => CaptureAction(ctx))
                .Where(static c => c is not null)
                .Select(static (c, _) => c);

        // Only property declarations pass the syntax filter. Captures that come back null are
        // dropped, but the element type stays OwnerCapture?, which is why later selectors use the
        // null-forgiving operator.
        IncrementalValuesProvider<OwnerCapture?> stateCaptures =
            context.SyntaxProvider
                .ForAttributeWithMetadataName(
                    "BrinoRex.AI.Abstractions.Capabilities.SxAgentStateAttribute",
                    (node, _) => node is PropertyDeclarationSyntax,
                    (ctx, _) => CaptureState(ctx))
                .Where(static c => c is not null)
                .Select(static (c, _) => c);

        // Both class and record declarations are accepted. The transform below still rejects
        // generic types.
        IncrementalValuesProvider<OwnerCapture?> interactiveCaptures =
            context.SyntaxProvider
                .ForAttributeWithMetadataName(
                    "BrinoRex.AI.Abstractions.Capabilities.SxAgentInteractiveAttribute",
                    (node, _) => node is ClassDeclarationSyntax or RecordDeclarationSyntax,
                    (ctx, _) => CaptureInteractive(ctx))
                .Where(static c => c is not null)
                .Select(static (c, _) => c);

        // Gather the three attribute captures through a typed tuple.
        // Assembly name comes from a separate light-weight compilation probe provider below.
        var ownersWithForAction = interactiveCaptures.Collect();
        // Combine nests tuples from the left, giving ((actions, states), interactives). The Select
        // flattens this into a three-tuple so the output callback can deconstruct it in one step.
        IncrementalValueProvider<(ImmutableArray<OwnerCapture>, ImmutableArray<OwnerCapture>, ImmutableArray<OwnerCapture>)> combined =
            actionCaptures.Collect()
                .Combine(stateCaptures.Collect())
                .Combine(ownersWithForAction)
                .Select(static (t, _) => (t.Left.Left, t.Left.Right, t.Right));

        // A compilation with no assembly name falls back to "Unknown", and that string is then
        // slugged like any other name. Projecting to a string lets downstream steps compare by
        // string equality rather than by the compilation itself.
        IncrementalValueProvider<string> assemblyNameProvider =
            context.CompilationProvider.Select(static (c, _) => c.AssemblyName ?? "Unknown");

        IncrementalValueProvider<((ImmutableArray<OwnerCapture>, ImmutableArray<OwnerCapture>, ImmutableArray<OwnerCapture>), string)> final =
            combined.Combine(assemblyNameProvider);

        // Emit runs whenever any of the three capture arrays or the assembly name changes. When
        // grouping yields no owners, no source is added.
        context.RegisterSourceOutput(final, static (spc, data) =>
        {
            ((var actions, var states, var owners), var assemblyName) = data;
            Emit(spc, actions, states, owners, assemblyName);
        });

        // Capability names per owner feed the translation check; a separate provider gathers the
        // locale JSON files, which never enter the capability emitter model.
        IncrementalValueProvider<ImmutableArray<CapTarget>> actionTargets =
            actionCaptures.Select(static (c, _) => new CapTarget(c!.Action!.CapabilityName, c.OwnerIgnored)).Collect();

        // The null captures were filtered out above, and ForState always sets State, so the
        // dereference relies on that construction. Interactive captures never enter the
        // translation check.
        IncrementalValueProvider<ImmutableArray<CapTarget>> stateTargets =
            stateCaptures.Select(static (c, _) => new CapTarget(c!.State!.CapabilityName, c.OwnerIgnored)).Collect();

        // A path such as "Resources/Locales/fr-FR.json" becomes the culture "fr-FR". When a file's
        // text cannot be read it becomes an empty string, so every capability is then reported as
        // missing for that culture.
        IncrementalValueProvider<ImmutableArray<LocaleFile>> localeFiles =
            context.AdditionalTextsProvider
                .Where(static f => IsNonEnglishLocaleFile(f.Path))
                .Select(static (f, ct) => new LocaleFile(CultureOf(f.Path), f.GetText(ct)?.ToString() ?? string.Empty))
                .Collect();

        IncrementalValueProvider<((ImmutableArray<CapTarget>, ImmutableArray<CapTarget>), ImmutableArray<LocaleFile>)> translationInputs =
            actionTargets.Combine(stateTargets).Combine(localeFiles);

        context.RegisterSourceOutput(translationInputs, static (spc, data) =>
        {
            ((var capActions, var capStates), ImmutableArray<LocaleFile> locales) = data;
            ReportMissingTranslations(spc, capActions, capStates, locales);
        });

        // The predicate accepts every invocation expression in the compilation. Semantic work
        // happens only in the transform, and null results are removed before the nullable struct
        // is unwrapped with .Value.
        IncrementalValuesProvider<PlatformInvocationDiagnostic> platformCallDiagnostics =
            context.SyntaxProvider
                .CreateSyntaxProvider(
                    static (node, _) => node is InvocationExpressionSyntax,
                    static (ctx, ct) => AnalyzePlatformInvocation(ctx, ct))
                .Where(static diagnostic => diagnostic is not null)
                .Select(static (diagnostic, _) => diagnostic!.Value);

        context.RegisterSourceOutput(platformCallDiagnostics, static (spc, diagnostic) =>
        {
            spc.ReportDiagnostic(Diagnostic.Create(
                DirectPlatformCapabilityCall,
                diagnostic.Location,
                diagnostic.Api,
                diagnostic.Capability,
                diagnostic.Replacement));
        });
    }

    private static PlatformInvocationDiagnostic? AnalyzePlatformInvocation(
        GeneratorSyntaxContext context,
        CancellationToken cancellationToken)
    {
        // The syntax predicate admits only InvocationExpressionSyntax, so this cast matches what
        // the filter let through.
        var invocation = (InvocationExpressionSyntax)context.Node;
        // Calls inside the wrapper types that the diagnostic recommends are exempt, so the
        // wrappers themselves can call the platform APIs.
        if (IsInsideSystemCapabilityProvider(invocation))
            return null;

        // Symbol is null when binding fails or is ambiguous, since Roslyn then fills only
        // CandidateSymbols. Such calls are never reported.
        var symbol = context.SemanticModel.GetSymbolInfo(invocation, cancellationToken).Symbol;
        if (symbol is not IMethodSymbol method)
            return null;

        if (TryClassifyPlatformMethod(method, invocation, context.SemanticModel, cancellationToken, out var capability, out var replacement))
        {
            return new PlatformInvocationDiagnostic(
                invocation.GetLocation(),
                FriendlyApiName(method),
                capability,
                replacement);
        }

        return null;
    }

    private static bool IsInsideSystemCapabilityProvider(SyntaxNode node)
    {
        // FirstAncestorOrSelf returns the innermost enclosing type. A nested class inside a
        // provider is exempt only if its own name also ends with the suffix.
        var type = node.FirstAncestorOrSelf<TypeDeclarationSyntax>();
        return type is not null && type.Identifier.ValueText.EndsWith("SystemCapabilityProvider", System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins. Matching uses the simple type name,
    /// plus a namespace string prefix where one is tested, rather than exact symbol identity, so
    /// interface and concrete spellings are listed side by side.
    /// </summary>
    private static bool TryClassifyPlatformMethod(
        IMethodSymbol method,
        InvocationExpressionSyntax invocation,
        SemanticModel semanticModel,
        CancellationToken cancellationToken,
        out string capability,
        out string replacement)
    {
        capability = string.Empty;
        // This default replacement is overwritten by every branch that returns true. On a false
        // return, capability is still empty.
        replacement = "ISystemCapabilityGate or the BrinoRex platform facade";

        var containingType = method.ContainingType;
        var type = containingType?.Name ?? string.Empty;
        var ns = containingType?.ContainingNamespace?.ToDisplayString() ?? string.Empty;
        var name = method.Name;

        // The prefix includes the trailing dot, so a namespace such as "Microsoft.Maui.Media"
        // matches while the bare "Microsoft.Maui" does not. Other MediaPicker methods fall through
        // without a report.
        if ((type == "MediaPicker" || type == "IMediaPicker") &&
            ns.StartsWith("Microsoft.Maui.", System.StringComparison.Ordinal))
        {
            if (name is "CapturePhotoAsync" or "CaptureVideoAsync")
            {
                capability = "camera.capture";
                replacement = "IDeviceFeatures.CapturePhotoAsync() or a camera.capture provider behind ISystemCapabilityGate";
                return true;
            }

            if (name is "PickPhotoAsync" or "PickVideoAsync")
            {
                capability = "photoLibrary.pick";
                replacement = "IDeviceFeatures.PickPhotoAsync() or a photoLibrary.pick provider behind ISystemCapabilityGate";
                return true;
            }
        }

        // The `or` here is a pattern combinator inside the `is` expression, so it groups only the
        // two method names and does not loosen the type and namespace conditions.
        if ((type == "FilePicker" || type == "IFilePicker") &&
            ns.StartsWith("Microsoft.Maui.", System.StringComparison.Ordinal) &&
            name is "PickAsync" or "PickMultipleAsync")
        {
            capability = "fileSystem.userSelectedFile";
            replacement = "a fileSystem.userSelectedFile provider behind ISystemCapabilityGate";
            return true;
        }

        // No namespace is tested for folder pickers, and any method whose name starts with "Pick"
        // counts.
        if ((type == "FolderPicker" || type == "IFolderPicker") &&
            name.StartsWith("Pick", System.StringComparison.Ordinal))
        {
            capability = "fileSystem.userSelectedFolder";
            replacement = "IDeviceFeatures.OpenDirectoryAsync() or a fileSystem.userSelectedFolder provider behind ISystemCapabilityGate";
            return true;
        }

        // Only GetTextAsync and SetTextAsync are classified. Any other clipboard member returns
        // false further down.
        if ((type == "Clipboard" || type == "IClipboard") &&
            ns.StartsWith("Microsoft.Maui.", System.StringComparison.Ordinal))
        {
            if (name == "GetTextAsync")
            {
                capability = "clipboard.read";
                replacement = "IDeviceFeatures.GetClipboardImageAsync() or a clipboard.read provider behind ISystemCapabilityGate";
                return true;
            }

            if (name == "SetTextAsync")
            {
                capability = "clipboard.write";
                replacement = "IDeviceFeatures.SetClipboardTextAsync() or a clipboard.write provider behind ISystemCapabilityGate";
                return true;
            }
        }

        // This branch always returns true. A permission type that is not in the table is still
        // reported, with the capability "unknown".
        if (type == "Permissions" &&
            ns.StartsWith("Microsoft.Maui.", System.StringComparison.Ordinal) &&
            name == "RequestAsync")
        {
            capability = CapabilityFromPermissionRequest(method);
            replacement = "a no-prompt preauthorization provider plus a real provider behind ISystemCapabilityGate";
            return true;
        }

        // These Apple types are matched by type name alone, in any namespace.
        if ((type == "AVAudioApplication" || type == "AVAudioSession") &&
            name == "RequestRecordPermission")
        {
            capability = "microphone.capture";
            replacement = "a microphone.capture provider behind ISystemCapabilityGate";
            return true;
        }

        if (type == "SFSpeechRecognizer" && name == "RequestAuthorization")
        {
            capability = "speech.recognition";
            replacement = "a speech.recognition provider behind ISystemCapabilityGate";
            return true;
        }

        // GetFolderPath is reported only when the folder argument is recognized. Otherwise the
        // method returns false even though the out values were set by the helper.
        if (type == "Environment" &&
            ns == "System" &&
            name == "GetFolderPath" &&
            TryClassifySpecialFolder(invocation, semanticModel, cancellationToken, out capability, out replacement))
        {
            return true;
        }

        return false;
    }

    private static string CapabilityFromPermissionRequest(IMethodSymbol method)
    {
        // For RequestAsync<Camera>, the single type argument is named "Camera" and maps to
        // camera.capture. A call with no type argument gets an empty name and falls to "unknown".
        var permissionType = method.TypeArguments.Length == 1 ? method.TypeArguments[0].Name : string.Empty;
        return permissionType switch
        {
            "Camera" => "camera.capture",
            "Microphone" => "microphone.capture",
            "Speech" => "speech.recognition",
            "Photos" or "PhotosAddOnly" => "photoLibrary.readWrite",
            "StorageRead" or "StorageWrite" => "fileSystem.userSelectedFile",
            _ => "unknown",
        };
    }

    private static bool TryClassifySpecialFolder(
        InvocationExpressionSyntax invocation,
        SemanticModel semanticModel,
        CancellationToken cancellationToken,
        out string capability,
        out string replacement)
    {
        capability = string.Empty;
        replacement = "app-owned storage, a fixture, or a user-selected folder provider behind ISystemCapabilityGate";

        // Only the first argument is examined. A call with no arguments is not classified.
        var first = invocation.ArgumentList.Arguments.FirstOrDefault()?.Expression;
        if (first is null)
            return false;

        var folderSymbol = semanticModel.GetSymbolInfo(first, cancellationToken).Symbol;
        // For Environment.SpecialFolder.MyDocuments the resolved symbol name is "MyDocuments".
        // When nothing resolves, the raw source text is used instead, which is why the checks
        // below use EndsWith rather than equality.
        var folder = folderSymbol?.Name ?? first.ToString();

        // In Environment.SpecialFolder, Personal is an alias of MyDocuments, so both spellings map
        // to the same capability.
        if (folder.EndsWith("MyDocuments", System.StringComparison.Ordinal) ||
            folder.EndsWith("Personal", System.StringComparison.Ordinal))
        {
            capability = "fileSystem.documentsFolder";
            return true;
        }

        if (folder.EndsWith("DesktopDirectory", System.StringComparison.Ordinal))
        {
            capability = "fileSystem.desktopFolder";
            return true;
        }

        if (folder.EndsWith("MyPictures", System.StringComparison.Ordinal))
        {
            capability = "photoLibrary.readWrite";
            replacement = "photoLibrary.pick/readWrite provider behind ISystemCapabilityGate";
            return true;
        }

        // This test reads source text case-insensitively rather than a symbol name. An argument
        // expression such as userDownloadsPath therefore matches because "Downloads" appears
        // anywhere in its text.
        if (first.ToString().IndexOf("Downloads", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            capability = "fileSystem.downloadsFolder";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Produces the display form of the containing type, a dot and the bare method name, with no
    /// parameters or type arguments. A method with no containing type is shown as "(unknown type)".
    /// </summary>
    private static string FriendlyApiName(IMethodSymbol method)
    {
        var type = method.ContainingType?.ToDisplayString(SymbolDisplayFormat.CSharpErrorMessageFormat) ?? "(unknown type)";
        return type + "." + method.Name;
    }

    // The English capability description comes from the attributes' `Description`. These
    // diagnostics call out any non-English locale file that lacks an AgentCapability.<name>.desc
    // entry, so translation gaps never go unnoticed.

    static void ReportMissingTranslations(
        SourceProductionContext spc,
        ImmutableArray<CapTarget> actionTargets,
        ImmutableArray<CapTarget> stateTargets,
        ImmutableArray<LocaleFile> locales)
    {
        // When there are no non-English locale files, nothing is checked and no NUIL001 is
        // reported.
        if (locales.IsDefaultOrEmpty)
            return;

        // The ordinal SortedSet removes names that repeat across owners or between actions and
        // states, and it fixes the order in which diagnostics are emitted.
        var capabilityNames = new SortedSet<string>(System.StringComparer.Ordinal);
        CollectCapabilityNames(actionTargets, capabilityNames);
        CollectCapabilityNames(stateTargets, capabilityNames);

        foreach (var capName in capabilityNames)
        {
            // The search is a plain substring match on the quoted key, not a JSON parse. The
            // closing quote stops "AgentCapability.Foo.desc" from matching
            // "AgentCapability.FooBar.desc", but the key counts wherever it appears in the text.
            // Only the .desc key is checked, even though the message also mentions .label.
            var descKey = "\"AgentCapability." + capName + ".desc\"";
            var missingLocales = new List<string>();

            foreach (var locale in locales)
            {
                if (locale.Text.IndexOf(descKey, System.StringComparison.Ordinal) < 0)
                {
                    missingLocales.Add(locale.Culture);
                }
            }

            if (missingLocales.Count > 0)
            {
                // Sorting makes the culture list in the message stable regardless of the order of
                // the additional files.
                missingLocales.Sort(System.StringComparer.Ordinal);
                spc.ReportDiagnostic(Diagnostic.Create(
                    MissingTranslation,
                    Location.None,
                    capName,
                    string.Join(", ", missingLocales)));
            }
        }
    }

    /// <summary>
    /// Names from ignored owners, and null or empty names, are skipped, matching how GroupByOwner
    /// drops ignored owners from emission.
    /// </summary>
    static void CollectCapabilityNames(ImmutableArray<CapTarget> targets, SortedSet<string> sink)
    {
        foreach (var (name, ownerIgnored) in targets)
        {
            if (!ownerIgnored && !string.IsNullOrEmpty(name))
            {
                sink.Add(name);
            }
        }
    }

    static bool IsNonEnglishLocaleFile(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        // Backslashes are normalized so that Windows paths can match "/Locales/". The folder test
        // is case-insensitive, and the folder can sit at any depth.
        var normalized = path!.Replace('\\', '/');
        if (normalized.IndexOf("/Locales/", System.StringComparison.OrdinalIgnoreCase) < 0
            || !normalized.EndsWith(".json", System.StringComparison.OrdinalIgnoreCase))
            return false;

        // English base comes from the attribute's Description; JSON translation diagnostics are
        // for non-English UI bundles (`zh-CN.json`, `fr-FR.json`, …).
        var culture = CultureOf(normalized);
        // Any culture whose name starts with "en" is excluded, for example "en-US" and "en-GB".
        return !culture.StartsWith("en", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Takes the file name after the last slash and strips only the last extension, so
    /// "a/Locales/zh-CN.json" gives "zh-CN" and "x.y.json" gives "x.y". A name with no dot is
    /// returned unchanged.
    /// </summary>
    static string CultureOf(string path)
    {
        var normalized = path.Replace('\\', '/');
        var slash = normalized.LastIndexOf('/');
        var file = slash >= 0 ? normalized.Substring(slash + 1) : normalized;
        var dot = file.LastIndexOf('.');
        if (dot < 0)
            return file;
        return file.Substring(0, dot);
    }

    // -------------------------------------------------------------------------
    // Provider callbacks (return tiny models -- do not store symbols in the pipeline).
    // -------------------------------------------------------------------------

    static OwnerCapture? CaptureAction(GeneratorAttributeSyntaxContext ctx)
    {
        // Only the containing type is passed on; OwnerCapture reduces it to strings straight away
        // so no symbols stay in the pipeline.
        // An open generic owner (SxRadio<TValue>) cannot be named in typeof, so it is left to reflection.
        if (ctx.TargetSymbol is not IMethodSymbol method || method.ContainingType is not { IsGenericType: false } owner)
            return null;
        // A null result from TryReadAction means the attribute data was not usable, and the
        // capture is dropped before it reaches the pipeline.
        var model = CapabilitySymbolAnalysis.TryReadAction(method);
        return model is null ? null : OwnerCapture.ForAction(owner, model);
    }

    static OwnerCapture? CaptureState(GeneratorAttributeSyntaxContext ctx)
    {
        // Applies the same rule as actions: a property on a generic owner type is skipped
        // entirely.
        if (ctx.TargetSymbol is not IPropertySymbol property || property.ContainingType is not { IsGenericType: false } owner)
            return null;
        var model = CapabilitySymbolAnalysis.TryReadState(property);
        return model is null ? null : OwnerCapture.ForState(owner, model);
    }

    static OwnerCapture? CaptureInteractive(GeneratorAttributeSyntaxContext ctx)
    {
        // In this case the attributed type is itself the owner, so only non-generic types qualify.
        if (ctx.TargetSymbol is not INamedTypeSymbol { IsGenericType: false } type)
            return null;
        var model = CapabilitySymbolAnalysis.TryReadInteractive(type);
        return model is null ? null : OwnerCapture.ForInteractive(type, model);
    }

    // -------------------------------------------------------------------------
    // Emission + grouping.
    // -------------------------------------------------------------------------

    static void Emit(
        SourceProductionContext spc,
        ImmutableArray<OwnerCapture> actions,
        ImmutableArray<OwnerCapture> states,
        ImmutableArray<OwnerCapture> interactives,
        string assemblyName)
    {
        // All three capture kinds are merged here, so an owner with only an interactive mark still
        // gets a model.
        var owners = GroupByOwner(actions, states, interactives);
        if (owners.IsEmpty)
            return;

        // A fixed hint name means each compilation contributes exactly one generated file. The
        // slugged assembly name is passed to the emitter along with the owners.
        var providers = CapabilityEmitter.EmitProviders(CapabilityNaming.ToIdentifierSlug(assemblyName), owners);
        spc.AddSource("BrinoRexAgentCapabilities.g.cs", providers);
    }

    /// <summary>Groups actions / states / interactive marks by their owner type (no symbol retention).</summary>
    static ImmutableArray<OwnerTypeModel> GroupByOwner(
        ImmutableArray<OwnerCapture> actions,
        ImmutableArray<OwnerCapture> states,
        ImmutableArray<OwnerCapture> interactives)
    {
        // Captures are keyed ordinally by qualified type name, so actions, states and the
        // interactive mark of one type meet in a single builder.
        var byType = new Dictionary<string, OwnerBuilder>(System.StringComparer.Ordinal);

        void Track(OwnerCapture capture)
        {
            // Ignored owners are rejected before a builder is created, so they get no provider
            // even if they carry interactive marks.
            if (capture.OwnerIgnored)
                return;

            if (!byType.TryGetValue(capture.QualifiedTypeName, out var builder))
            {
                builder = new OwnerBuilder(capture.QualifiedTypeName, capture.SimpleName);
                byType[capture.QualifiedTypeName] = builder;
            }

            if (capture.Action is { } action) builder.Actions.Add(action);
            if (capture.State is { } state) builder.States.Add(state);
            // Interactive is a single slot, so if a type yields more than one interactive capture,
            // the last one tracked wins.
            if (capture.Interactive is { } interactive) builder.Interactive = interactive;
        }

        // Within each builder, actions and states keep the order of their captured arrays.
        foreach (var capture in actions) Track(capture);
        foreach (var capture in states) Track(capture);
        foreach (var capture in interactives) Track(capture);

        var owners = ImmutableArray.CreateBuilder<OwnerTypeModel>(byType.Count);
        // Sorting owners by qualified name keeps the generated output identical across runs
        // whatever order the captures arrive in.
        foreach (var owner in byType.Values.OrderBy(static b => b.QualifiedTypeName, System.StringComparer.Ordinal))
        {
            owners.Add(owner.Build());
        }

        return owners.ToImmutable();
    }

    /// <summary>Deep equality so incremental providers do not churn on identical snapshots.</summary>
    readonly record struct CapTarget(string Name, bool OwnerIgnored);

    // Culture key from a json file path (`Locales/zh-CN.json` -> `zh-CN`).
    readonly record struct LocaleFile(string Culture, string Text);

    /// <summary>
    /// Carries exactly the values the NUIL002 output callback passes to Diagnostic.Create, keeping
    /// symbols out of the pipeline.
    /// </summary>
    readonly record struct PlatformInvocationDiagnostic(
        Location Location,
        string Api,
        string Capability,
        string Replacement);

    /// <summary>One capability attribute's owner-type capture, tagged by kind.</summary>
    sealed class OwnerCapture
    {
        public string QualifiedTypeName { get; }
        public string SimpleName { get; }
        public ActionModel? Action { get; }
        public StateModel? State { get; }
        public InteractiveModel? Interactive { get; }
        /// <summary>
        /// Computed from the owner type on each capture, so every capture of an ignored type
        /// carries the flag and is filtered out in both grouping and name collection.
        /// </summary>
        public bool OwnerIgnored { get; }

        /// <summary>
        /// Symbol data is turned into strings and models at construction time, so no
        /// INamedTypeSymbol is kept once the capture exists.
        /// </summary>
        OwnerCapture(INamedTypeSymbol type, ActionModel? action, StateModel? state, InteractiveModel? interactive)
        {
            QualifiedTypeName = CapabilitySymbolAnalysis.QualifiedName(type);
            SimpleName = type.Name;
            Action = action;
            State = state;
            Interactive = interactive;
            OwnerIgnored = CapabilitySymbolAnalysis.HasOwnerIgnore(type);
        }

        /// <summary>
        /// Each factory sets exactly one of Action, State and Interactive, which lets GroupByOwner
        /// dispatch on whichever one is non-null.
        /// </summary>
        public static OwnerCapture ForAction(INamedTypeSymbol type, ActionModel action) =>
            new(type, action, null, null);

        public static OwnerCapture ForState(INamedTypeSymbol type, StateModel state) =>
            new(type, null, state, null);

        public static OwnerCapture ForInteractive(INamedTypeSymbol type, InteractiveModel interactive) =>
            new(type, null, null, interactive);
    }

    /// <summary>Mutable builder promoted to an immutable <see cref="OwnerTypeModel"/>.</summary>
    sealed class OwnerBuilder
    {
        public string QualifiedTypeName { get; }
        public string SimpleName { get; }
        /// <summary>
        /// This property is settable only so that GroupByOwner can assign the interactive mark
        /// after the builder has been created.
        /// </summary>
        public InteractiveModel? Interactive { get; set; }
        public List<ActionModel> Actions { get; } = new();
        public List<StateModel> States { get; } = new();

        public OwnerBuilder(string qualifiedTypeName, string simpleName)
        {
            QualifiedTypeName = qualifiedTypeName;
            SimpleName = simpleName;
        }

        /// <summary>
        /// The identifier slug is derived from the qualified name, and the lists are copied into
        /// immutable arrays when the model is built.
        /// </summary>
        public OwnerTypeModel Build() => new(
            QualifiedTypeName,
            SimpleName,
            CapabilityNaming.ToIdentifierSlug(QualifiedTypeName),
            Actions.ToImmutableArray(),
            States.ToImmutableArray(),
            Interactive);
    }
}
