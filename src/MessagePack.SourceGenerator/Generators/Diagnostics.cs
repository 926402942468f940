/*
 * Declares the generator's four diagnostic descriptors, MPSG001 to MPSG004, all in the MessagePack
 * category and on by default; ModelParser pairs them with fully written messages in DiagnosticInfo
 * records.
 */
using Microsoft.CodeAnalysis;

namespace MessagePack.SourceGenerator.Generators;

/// <summary>
/// Every descriptor the generator reports. Each caller writes the whole message, so the format is
/// "{0}".
/// </summary>
internal static class Diagnostics
{
    /// <summary>
    /// The only warning; the three below are errors, so the build that triggers one of them fails.
    /// </summary>
    public static readonly DiagnosticDescriptor LanguageVersionTooLow = Create("MPSG001", "C# language version too low", DiagnosticSeverity.Warning);

    public static readonly DiagnosticDescriptor DuplicateUnionTag = Create("MPSG002", "Duplicate union tag", DiagnosticSeverity.Error);

    public static readonly DiagnosticDescriptor InvalidSurrogate = Create("MPSG003", "Surrogate does not meet the surrogate contract", DiagnosticSeverity.Error);

    public static readonly DiagnosticDescriptor FactoryNotPartial = Create("MPSG004", "Serializable factory is not partial", DiagnosticSeverity.Error);

    private static DiagnosticDescriptor Create(string id, string title, DiagnosticSeverity severity) =>
        new(id, title, "{0}", "MessagePack", severity, isEnabledByDefault: true);
}
