/*
 * Records describing a parsed union: its formatter, type parameters and where clauses, tagged
 * cases, and harvested generic and built-in entries, returned together with diagnostics.
 */
namespace MessagePack.SourceGenerator;

/// <summary>
/// Each case ties an integer tag to one type name, records whether that type is a value type, and
/// gives a field name.
/// </summary>
public sealed record UnionCaseModel(int Tag, string TypeName, bool IsValueType, string FieldName);

public sealed record UnionModel(
	string FullTypeName,
	uint TypeHash,
	string FormatterName,
	bool IsPatternUnion,
	bool IsStructRoot,
	string? ProviderInterface,
	bool UseNonBoxing,
	string TypeParameterList,
	EquatableArray<string> WhereClauses,
	string OpenTypeOf,
	string OpenFormatterTypeOf,
	EquatableArray<UnionCaseModel> Cases,
	EquatableArray<HarvestedGenericModel> HarvestedGenerics,
	EquatableArray<HarvestedBuiltInModel> HarvestedBuiltIns);

public sealed record UnionParseResult(
	UnionModel Model,
	EquatableArray<DiagnosticInfo> Diagnostics);
