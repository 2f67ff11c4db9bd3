/*
 * Runs the capability source generator over a small in-memory program and checks both what it
 * emits and what it reports. Run compiles Source against the runtime's platform assemblies plus
 * the abstractions assembly, passes locale JSON files as additional texts, and returns the updated
 * compilation and the generator's diagnostics. The first test loads the emitted assembly, builds
 * the generated provider by reflection and invokes its capabilities on a Counter. The second
 * checks the translation and platform-call diagnostics.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Text.Json;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;
using Xunit;

namespace BrinoRex.Blazor.Tests.AiRuntime;

public class CapabilityGeneratorTests
{
    /// <summary>
    /// Counter has an action with a defaulted enum parameter, a renamed async action, a state
    /// property, and an undecorated method calling Clipboard; the Clipboard class is declared in
    /// this source so it compiles without any platform library.
    /// </summary>
    private const string Source = """
        using System.Threading.Tasks;
        using BrinoRex.AI.Abstractions;
        using BrinoRex.AI.Abstractions.Capabilities;

        namespace Demo
        {
            public enum Step { One, Two }

            public sealed class Counter
            {
                [SxAgentState("Current count.")]
                public int Count { get; private set; }

                [SxAgentAction("Add to the count.", Domain = "counter", Risk = BrinoRexToolRiskLevel.Medium)]
                public int Increment(int by, Step step = Step.One) => Count += by * (step == Step.Two ? 2 : 1);

                [SxAgentAction("Reset the count.", Name = "reset-counter")]
                public Task ResetAsync() { Count = 0; return Task.CompletedTask; }

                public void Clipboard() => Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.SetTextAsync("x");
            }
        }

        namespace Microsoft.Maui.ApplicationModel.DataTransfer
        {
            public static class Clipboard { public static Task SetTextAsync(string text) => Task.CompletedTask; }
        }
        """;

    [Fact]
    public void Emits_a_provider_whose_capabilities_run_on_the_owner()
    {
        var (compilation, diagnostics) = Run(Source, ("Locales/zh-CN.json", "{}"));

        Assert.DoesNotContain(compilation.GetDiagnostics(), d => d.Severity == DiagnosticSeverity.Error);
        Assert.DoesNotContain(diagnostics, d => d.Severity == DiagnosticSeverity.Error);

        using var stream = new MemoryStream();
        // Emitting to memory and loading the bytes lets the test run the generated code in this
        // process.
        Assert.True(compilation.Emit(stream).Success);
        var assembly = Assembly.Load(stream.ToArray());
        var ownerType = assembly.GetType("Demo.Counter")!;
        var providerType = assembly.GetType("BrinoRex.AI.Generated.Generated_global__Demo_Counter_CapabilityProvider")!;
        // The provider takes an activation whose last argument is the owner type, matching how the
        // runtime tests build reflection providers.
        var provider = (IBrinoRexAgentCapabilityProvider)Activator.CreateInstance(
            providerType, new BrinoRexAgentCapabilityActivation(true, null, ownerType))!;

        var capabilities = provider.GetCapabilities();
        // Increment becomes "increment", ResetAsync takes its explicit Name, and the Count state
        // becomes "count", listed after the actions.
        Assert.Equal(new[] { "increment", "reset-counter", "count" }, capabilities.Select(c => c.Name));
        var increment = capabilities[0];
        Assert.Equal("counter", increment.Domain);
        Assert.Equal(BrinoRexToolRiskLevel.Medium, increment.Risk);
        // Only "by" is required; step has a default, so it stays optional.
        Assert.Equal(JsonSerializer.SerializeToElement(new[] { "by" }).GetRawText(), increment.ParametersSchema!["required"]!.ToJsonString());

        var owner = Activator.CreateInstance(ownerType)!;
        // Arguments arrive as JsonElements, and the enum is given by its name: by 3 with step Two
        // gives 3 * 2 = 6, and the Summary is that return value as text.
        var added = increment.Invoke!(owner, Args(("by", 3), ("step", "Two")), default).AsTask().Result;
        Assert.True(added.Succeeded);
        Assert.Equal("6", added.Summary);

        // The state capability reads Count after the increment, so it also gives "6".
        var state = capabilities[2].Invoke!(owner, Args(), default).AsTask().Result;
        Assert.Equal("6", state.Summary);

        // Leaving out the required "by" fails with InvalidArguments rather than using zero.
        var missing = increment.Invoke!(owner, Args(("step", "Two")), default).AsTask().Result;
        Assert.False(missing.Succeeded);
        Assert.Equal("InvalidArguments", missing.ErrorCode);
    }

    [Fact]
    public void Reports_missing_translations_and_direct_platform_calls()
    {
        // zh-CN translates increment's desc and label only; fr-FR and en are empty objects.
        var zh = """{ "AgentCapability.increment.desc": "增加", "AgentCapability.increment.label": "增加" }""";
        var (_, diagnostics) = Run(Source, ("Locales/zh-CN.json", zh), ("Locales/fr-FR.json", "{}"), ("Locales/en.json", "{}"));

        var translation = diagnostics.Where(d => d.Id == "NUIL001").Select(d => d.GetMessage()).ToList();
        // Three messages, one per capability lacking a translation; increment lacks only fr-FR,
        // while count lacks fr-FR and zh-CN.
        Assert.Equal(3, translation.Count);
        Assert.Contains(translation, m => m.StartsWith("Agent capability 'increment'") && m.Contains(": fr-FR.") && !m.Contains("zh-CN"));
        Assert.Contains(translation, m => m.StartsWith("Agent capability 'count'") && m.Contains("fr-FR, zh-CN"));
        // en is never named, though its file is empty too.
        Assert.DoesNotContain(translation, m => m.Contains(" en"));

        // Exactly one NUIL002, raised for the Clipboard call even though that method has no agent
        // attribute.
        var platform = Assert.Single(diagnostics, d => d.Id == "NUIL002");
        Assert.Contains("clipboard", platform.GetMessage(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null values stay null; every other value becomes a JsonElement, the form Invoke receives.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> Args(params (string Key, object? Value)[] values) =>
        values.ToDictionary(v => v.Key, v => v.Value is null ? null : (object?)JsonSerializer.SerializeToElement(v.Value));

    private static (Compilation Compilation, ImmutableArray<Diagnostic> Diagnostics) Run(string source, params (string Path, string Text)[] locales)
    {
        // TRUSTED_PLATFORM_ASSEMBLIES lists the runtime's assemblies joined by the path separator;
        // adding the abstractions assembly makes the attributes resolve.
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!)
            .Split(Path.PathSeparator)
            .Select(p => (MetadataReference)MetadataReference.CreateFromFile(p))
            .Append(MetadataReference.CreateFromFile(typeof(SxAgentActionAttribute).Assembly.Location));
        var compilation = CSharpCompilation.Create(
            "Demo",
            [CSharpSyntaxTree.ParseText(source)],
            references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, nullableContextOptions: NullableContextOptions.Enable));

        var driver = CSharpGeneratorDriver.Create(
            [new BrinoRex.AI.CapabilityGenerator.CapabilityGenerator().AsSourceGenerator()],
            locales.Select(l => (AdditionalText)new LocaleText(l.Path, l.Text)));
        // Returns the compilation with the generated sources added, plus the generator's own
        // diagnostics.
        driver.RunGeneratorsAndUpdateCompilation(compilation, out var output, out var diagnostics);
        return (output, diagnostics);
    }

    private sealed class LocaleText(string path, string text) : AdditionalText
    {
        /// <summary>
        /// Locale files sit under /app/Resources/, and their file names supply the locale names the
        /// messages report.
        /// </summary>
        public override string Path { get; } = "/app/Resources/" + path;

        public override SourceText GetText(CancellationToken cancellationToken = default) => SourceText.From(text);
    }
}
