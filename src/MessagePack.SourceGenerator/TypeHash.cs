/*
 * Computes a 32-bit hash of a type from Roslyn symbols at generation time. It also emits a runtime
 * method that recomputes the hash from `System.Type` by the same steps. Both versions start with
 * FNV-1a over the type name. Constructed generics then fold in their type arguments, and arrays
 * fold in their element hash and rank.
 */
using Microsoft.CodeAnalysis;

namespace MessagePack.SourceGenerator;

internal static class TypeHash
{
public const string RuntimeMethodName = "MessagePackTypeHash";

public static uint Of(ITypeSymbol type)
{
if (type is IArrayTypeSymbol array)
{
// Each array level multiplies the element hash by 31 and adds the rank, so `int[,]` gives
// Of(int)*31 + 2.
return (Of(array.ElementType) * 31u) + (uint)array.Rank;
}

if (type is INamedTypeSymbol named)
{
uint hash = OfName(named.MetadataName);
// Only closed constructed generics mix in their arguments. An open definition like `List<T>`
// hashes by name alone, which matches the runtime skipping types that are not
// `IsConstructedGenericType`.
if (!named.IsUnboundGenericType && !SymbolEqualityComparer.Default.Equals(named, named.OriginalDefinition))
{
MixTypeArguments(named, ref hash);
}

return hash;
}

if (type is IDynamicTypeSymbol)
{
// `dynamic` is hashed as `Object` because it exists at runtime only as `object`.
return OfName("Object");
}

return OfName(type.MetadataName);
}

private static void MixTypeArguments(INamedTypeSymbol named, ref uint hash)
{
// The outer type's arguments are mixed in first, following the order in which
// `Type.GetGenericArguments` lists them for a nested type.
if (named.ContainingType is { } outer)
{
MixTypeArguments(outer, ref hash);
}

foreach (var argument in named.TypeArguments)
{
hash = (hash * 31u) + Of(argument);
}
}

private static uint OfName(string name)
{
unchecked
{
// These are the FNV-1a 32-bit offset basis and prime, and `unchecked` lets the multiply wrap.
uint hash = 2166136261u;
foreach (char c in name)
{
hash = (hash ^ c) * 16777619u;
}

return hash;
}
}

public static void EmitRuntimeMethod(CodeWriter writer)
{
writer.Line("// the bucket key of a type: FNV-1a over Type.Name, then the generic arguments and the array");
writer.Line("// shape. The generator computed the same value for every type the buckets hold.");
writer.Line($"static uint {RuntimeMethodName}(global::System.Type type)");
using (writer.OpenScope())
{
writer.Line("unchecked");
using (writer.OpenScope())
{
writer.Line("if (type.IsArray)");
using (writer.OpenScope())
{
writer.Line($"return {RuntimeMethodName}(type.GetElementType()!) * 31u + (uint)type.GetArrayRank();");
}

writer.Line("var name = type.Name;");
writer.Line("var hash = 2166136261u;");
writer.Line("for (int i = 0; i < name.Length; i++)");
using (writer.OpenScope())
{
writer.Line("hash = (hash ^ name[i]) * 16777619u;");
}

writer.Line("if (type.IsConstructedGenericType)");
using (writer.OpenScope())
{
writer.Line("var arguments = type.GetGenericArguments();");
writer.Line("for (int i = 0; i < arguments.Length; i++)");
using (writer.OpenScope())
{
writer.Line($"hash = hash * 31u + {RuntimeMethodName}(arguments[i]);");
}
}

writer.Line("return hash;");
}
}
}
}
