/*
 * Records that pair each parsed target type name and hash with a surrogate type name, plus
 * diagnostics.
 */
namespace MessagePack.SourceGenerator;

public sealed record SurrogateTargetSite(
	string TargetTypeName,
	uint TargetTypeHash,
	string SurrogateTypeName,
	LocationInfo? Location);

public sealed record SurrogateParseResult(
	EquatableArray<SurrogateTargetSite> Sites,
	EquatableArray<DiagnosticInfo> Diagnostics);
