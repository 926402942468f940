using System.Globalization;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using MessagePack.SourceGenerator.Diagnostics;

namespace MessagePack.SourceGenerator.Generators;

internal static class LanguageGate
{
    // Returns the minimum acceptable version for this target and the configured version's display text,
    // or (0, null) when the configured version is fine (or the parse options are not C#).
    public static IncrementalValueProvider<(int MinVersion, string? Configured)> Create(IncrementalGeneratorInitializationContext context) =>
        context.ParseOptionsProvider.Select(static (options, _) => Evaluate(options));

    /// <summary>
    /// Targets defining NET9_0_OR_GREATER need C# 13 (1300) and all others need C# 9 (900). Parse
    /// options that are not C# give (0, null).
    /// </summary>
    private static (int MinVersion, string? Configured) Evaluate(ParseOptions options) =>
        options is not CSharpParseOptions csharp
            ? default
            : csharp.PreprocessorSymbolNames.Contains("NET9_0_OR_GREATER") ? Below(csharp, (int)LanguageVersion.CSharp13) : Below(csharp, (int)LanguageVersion.CSharp9);

    /// <summary>
    /// Compares against the LanguageVersion enum's numeric value, where C# 9 is 900 and C# 13 is
    /// 1300.
    /// </summary>
    private static (int MinVersion, string? Configured) Below(CSharpParseOptions csharp, int minimum) =>
        (int)csharp.LanguageVersion < minimum
            ? (minimum, csharp.LanguageVersion.ToDisplayString())
            : default;

    // Emits a warning and answers `true` when this compilation targets a runtime whose generated sections must not
    // compile. The caller uses the answer to skip only those sections; the rest of the compilation still generates.
    public static IncrementalValueProvider<bool> BelowFloor<T>(IncrementalGeneratorInitializationContext context, IncrementalValuesProvider<T> models)
    {
        // Deliberately a separate provider from the one driving generation: routing one set of models through two
        // outputs, gated or not, risked tricking Roslyn's caching into dropping the gate on a cached run.
        var gate = Create(context)
            .Select(static (gate, _) => gate.MinVersion == (int)LanguageVersion.CSharp9 ? gate : default);
        context.RegisterSourceOutput(models.Collect().Combine(gate), static (spc, pair) =>
        {
            // This gives one warning per compilation, and none when there are no models to
            // generate.
            if (pair.Right.MinVersion != 0 && pair.Left.Length > 0)
            {
                spc.ReportDiagnostic(Diagnostic(pair.Right));
            }
        });
        // Only the C# 9 floor survives the Select above, so a C# 13 shortfall answers false here.
        return gate.Select(static (gate, _) => gate.MinVersion != 0);
    }

    public static Diagnostic Diagnostic((int MinVersion, string? Configured) gate)
    {
        // 900 shows as "9.0"; other floors show as the major number, so 1300 gives "13".
        var required = gate.MinVersion == (int)LanguageVersion.CSharp9 ? "9.0" : (gate.MinVersion / 100).ToString(CultureInfo.InvariantCulture);
        var why = gate.MinVersion == (int)LanguageVersion.CSharp9
            ? "generated formatters register through [ModuleInitializer]"
            : "generated formatters on .NET 9+ declare `allows ref struct` buffer parameters";
        return new DiagnosticInfo(
            Diagnostics.LanguageVersionTooLow,
            $"MessagePack source generation requires C# {required} or later ({why}), but this project compiles as C# {gate.Configured}. Set <LangVersion>{required}</LangVersion> or later in the project file; no formatters were generated.").ToDiagnostic();
    }
}
