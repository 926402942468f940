using System;
using MessagePack.SourceGenerator.Diagnostics;

namespace MessagePack.SourceGenerator.Generators;

/// <summary>
/// One generated factory bridge: the target's declaring type plus the hint name of the generated
/// file. Carries only value-equatable data so the model can be compared and cached.
/// </summary>
public sealed record FactoryBridgeModel(
    string? Namespace,
    EquatableArray<string> ContainingDeclarations,
    string TypeKeyword,
    string Name,
    EquatableArray<string> TypeParameterNames,
    string HintName)
{
    /// <summary>The diagnostic reported for a refused target, if any.</summary>
    public DiagnosticInfo? Diagnostic { get; init; }

    /// <summary>An extract-level refusal: only <see cref="Diagnostic"/> is meaningful.</summary>
    public static FactoryBridgeModel Refused(DiagnosticInfo diagnostic) =>
        new(Namespace: null, ContainingDeclarations: new(System.Array.Empty<string>()), TypeKeyword: "", Name: "", TypeParameterNames: new(System.Array.Empty<string>()), HintName: "")
        {
            // Record equality also compares this init-only property, so two refused models are
            // equal only when their diagnostics are, since their positional values are always
            // identical.
            Diagnostic = diagnostic,
        };
}
