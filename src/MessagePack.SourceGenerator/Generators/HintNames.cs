/*
 * Gives hint names that differ only by letter case separate suffixes. CaseTwins gathers every name
 * that has a case-insensitive twin into one sorted array, and Distinguish passes only the names in
 * that array through WithHash.
 */
using System.Globalization;
using Microsoft.CodeAnalysis;

namespace MessagePack.SourceGenerator.Generators;

internal static class HintNames
{
    private const string Extension = ".g.cs";

    public static IncrementalValueProvider<EquatableArray<string>> CaseTwins(IncrementalValuesProvider<string> names)
    {
        // Distinct runs before grouping, so two copies of "Foo.g.cs" do not count as twins, but
        // "Foo.g.cs" with "foo.g.cs" keeps both. The ordinal sort fixes the output order.
        return names.Collect().Select(
            static (collected, _) => new EquatableArray<string>(
                collected.Where(static n => n is not null)
                    .Distinct(StringComparer.Ordinal)
                    .GroupBy(static n => n, StringComparer.OrdinalIgnoreCase)
                    .Where(static g => g.Count() > 1)
                    .SelectMany(static g => g)
                    .OrderBy(static n => n, StringComparer.Ordinal)
                    .ToArray()));
    }

    public static string Distinguish(string hintName, EquatableArray<string> twins) =>
        twins.AsArray().Contains(hintName, StringComparer.Ordinal) ? WithHash(hintName) : hintName;

    public static string WithHash(string hintName)
    {
        var marker = "_" + StableHash(hintName);
        // For example, "Foo.g.cs" becomes "Foo_<hash>.g.cs", with the marker placed before the
        // extension.
        return hintName.EndsWith(Extension, StringComparison.Ordinal)
            ? hintName.Insert(hintName.Length - Extension.Length, marker)
            : hintName + marker;
    }

    private static string StableHash(string text)
    {
        // This is 32-bit FNV-1a run over UTF-16 chars, formatted as eight lowercase hex digits.
        uint hash = 2166136261;
        foreach (var c in text)
        {
            hash = unchecked((hash ^ c) * 16777619);
        }

        return hash.ToString("x8", CultureInfo.InvariantCulture);
    }
}
