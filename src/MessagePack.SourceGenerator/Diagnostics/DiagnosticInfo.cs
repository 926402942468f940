using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace MessagePack.SourceGenerator.Diagnostics;

/// <summary>
/// A diagnostic held as values, so that parse results compare equal across runs; it becomes a
/// Diagnostic only when reported. The descriptors' format is "{0}": the message is whole.
/// </summary>
public sealed record DiagnosticInfo(DiagnosticDescriptor Descriptor, string Message, LocationInfo? Location = null)
{
    public Diagnostic ToDiagnostic() => Diagnostic.Create(this.Descriptor, this.Location?.ToLocation(), this.Message);
}

/// <summary>
/// A source location without the syntax tree behind it, which would keep the whole compilation
/// alive and never compare equal to the next run's.
/// </summary>
public sealed record LocationInfo(string FilePath, TextSpan Span, LinePositionSpan LineSpan)
{
    public static LocationInfo? From(Location? location) =>
        location?.SourceTree is { } tree ? new(tree.FilePath, location.SourceSpan, location.GetLineSpan().Span) : null;

    public Location ToLocation() => Location.Create(this.FilePath, this.Span, this.LineSpan);
}
