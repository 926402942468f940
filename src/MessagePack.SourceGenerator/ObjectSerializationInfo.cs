using System;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

#nullable enable

namespace MessagePack.SourceGenerator;

/// <summary>
/// Describes one serialized member. As a record it compares by every component value, so two models
/// are equal only when all keys, kinds and optional settings match. Components after
/// RejectsNullOnSerialize may be omitted: they default to null or false, and FrameBytes to 8. Id
/// falls back to Name when UniqueId is null.
/// </summary>
public sealed record MemberModel(
    string Name,
    string TypeName,
    int IntKey,
    string StringKey,
    DirectKind Direct,
    bool DirectNullable,
    SetterKind Setter,
    int ConstructorParameterIndex,
    string? ConstructorParameterTypeName,
    bool IsRequired,
    bool HasRequiredModifier,
    bool RejectsNullOnDeserialize,
    bool RejectsNullOnSerialize,
    CustomFormatterModel? CustomFormatter = null,
    string? BaseCastType = null,
    string? UniqueId = null,
    string? LegacyKeyPrefix = null,
    string? LegacyKeySuffix = null,
    bool IsDynamic = false,
    bool IsString = false,
    EnumNameNode? EnumNames = null,
    string? ConstructorParameterDefault = null,
    int FrameBytes = 8,
    string? OmitCondition = null)
{
    /// <summary>
    /// Gets the identity of this property from the perspective of the custom resolver.
    /// </summary>
    public string Id => this.UniqueId ?? this.Name;
}

/// <summary>
/// Pairs a required member's name with the default value expression for it. As a record, equality
/// compares both strings.
/// </summary>
public sealed record RequiredDefaultModel(string Name, string Expression);

/// <summary>
///  Generic that is already closed but lives outside this assembly
///  Must be recursive in case generic is nested in another generic.
/// </summary>
/// <param name="OpenTypeOf">
///  The open-generic version of <paramref name="ClosedTypeName"/>.
///  But close enough that <see langword="typeof"/> will be accepted (contains open type keywords).
/// </param>
/// <param name="ClosedTypeName">This contains at least one closed generic inside.</param>
/// <param name="TypeHash">TypeHash.Of for this type (FNV-1a based), which the factory buckets by.</param>
/// <param name="TypeArguments">Type arguments that can be used to compose generic arguments we're unaware of.</param>
/// <param name="OpenFormatterName">
///   A global-qualified type name of an open-generic formatter type, if available
///   that is mutually exclusive with <paramref name="ClosedTypeName"/>.
/// </param>
public sealed record HarvestedGenericModel(
    string OpenTypeOf,
    string ClosedTypeName,
    uint TypeHash,
    EquatableArray<string> TypeArguments,
    string OpenFormatterName = "");
