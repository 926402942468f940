/*
 * Runs the generator over in-memory sources with Compiler.Generate and checks what it produces:
 * diagnostic ids, hint names, and whether the output compiles. One test loads the result with
 * Compiler.Load and probes the generated factory's private lookup by reflection. The Union helper
 * supplies a minimal pattern union over int, which several tests reuse under different names.
 */
using System.Reflection;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using SerializerFoundation;
using Xunit;

namespace MessagePack.SourceGenerator.Tests;

// Sources that this project can't hold itself, run through the generator in memory.
public class GeneratorRunTests
{
    /// <summary>
    /// The factory's hash and bucket members are private static, so reflection needs these flags.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;

    [Fact]
    public void BucketedFactoryFindsEachCandidateInItsOwnBucket()
    {
        var source = new StringBuilder("using MessagePack;\n");
        // Seventy distinct roots give the generated factory many candidates to spread over its
        // buckets.
        for (int i = 0; i < 70; i++)
        {
            source.Append(Union($"U{i}"));
        }

        var assembly = Compiler.Load(Compiler.Generate(source.ToString()).Output);
        var factoryType = assembly.GetType("MessagePack.Generated.GeneratedMessagePackFormatterFactory")!;
        var factory = (MessagePackFormatterFactory)factoryType.GetField("Instance")!.GetValue(null)!;
        var hash = factoryType.GetMethod("MessagePackTypeHash", Private)!;
        var inBucket = factoryType.GetMethod("MessagePackCreateFormatterInBucket", Private)!.MakeGenericMethod(typeof(ArrayWriteBuffer), typeof(ArrayReadBuffer));
        var bucketCount = (uint)(int)factoryType.GetField("MessagePackBucketCount", Private)!.GetValue(null)!;
        for (int i = 0; i < 70; i++)
        {
            var type = assembly.GetType($"U{i}")!;
            Assert.NotNull(factory.CreateFormatter(typeof(ArrayWriteBuffer), typeof(ArrayReadBuffer), type));
            // Recomputes the bucket as hash modulo bucket count, both as uint, so a hash above
            // int.MaxValue still gives a non-negative index. Example: hash 1000 with 64 buckets
            // gives bucket 40. Only that bucket is asked, so a type reachable only through another
            // bucket fails here.
            Assert.NotNull(inBucket.Invoke(null, [(int)((uint)hash.Invoke(null, [type])! % bucketCount), type]));
        }

        // A type outside the generated set gets null from the factory rather than an exception.
        Assert.Null(factory.CreateFormatter(typeof(ArrayWriteBuffer), typeof(ArrayReadBuffer), typeof(string)));
    }

    [Theory]
    [InlineData(LanguageVersion.CSharp8, null, "C# 9.0")]
    [InlineData(LanguageVersion.CSharp12, "NET9_0_OR_GREATER", "C# 13")]
    public void BelowTheFloorWarnsOnceAndGeneratesNothing(LanguageVersion version, string? symbol, string required)
    {
        // Union("Number") is otherwise valid, so the single diagnostic must be the version
        // warning. The second case pairs NET9_0_OR_GREATER with C# 12 and expects C# 13 in the
        // message, so the required version depends on that symbol.
        var (run, _) = Compiler.Generate("using MessagePack;\n" + Union("Number"), new CSharpParseOptions(version, preprocessorSymbols: symbol is null ? [] : [symbol]));
        Assert.Empty(run.GeneratedTrees);
        var warning = Assert.Single(run.Diagnostics);
        Assert.Equal("MPSG001", warning.Id);
        Assert.Contains(required, warning.GetMessage());
    }

    [Fact]
    public void CaseTwinsAndConstrainedGenericRootsCompile()
    {
        var (run, output) = Compiler.Generate("""
            using MessagePack;
            [UnionTag(0, typeof(Ok<>))] public abstract class Result<T> where T : class, new() { }
            public sealed class Ok<T> : Result<T> where T : class, new() { }
            """ + Union("Twin") + Union("twin"));
        var hintNames = run.Results.Single().GeneratedSources.Select(s => s.HintName).ToArray();
        // Four hint names must stay distinct even when case is ignored, so Twin and twin cannot
        // give files whose names differ only by case.
        Assert.Equal(4, hintNames.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        // Result<T>'s class and new() constraints must be repeated on its formatter, or this
        // compilation reports errors.
        Assert.Empty(output.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error));
    }

    [Fact]
    public void DuplicateTagIsReportedAndGetsNoFormatter()
    {
        var (run, _) = Compiler.Generate("""
            using MessagePack;
            [UnionTag(0, typeof(int))]
            [UnionTag(0, typeof(string))]
            public class Twice { public Twice(int v) { } public Twice(string v) { } public object? Value => null; }
            """);
        Assert.Equal("MPSG002", Assert.Single(run.Diagnostics).Id);
        // The only union drops out, and nothing else is generated, not even shared output.
        Assert.Empty(run.GeneratedTrees);
    }

    [Fact]
    public void SurrogateWithoutTheContractIsReportedAndGetsNoArm()
    {
        var (run, _) = Compiler.Generate("""
            using MessagePack;
            public class Target { }
            [MessagePackSurrogate(typeof(Target))] public class NoInterface { }
            [MessagePackSurrogate(typeof(Target))]
            public class NoConstructor : IMessagePackSurrogate<Target> { private NoConstructor() { } public Target ToTarget() => new(); public void FromTarget(Target t) { } }
            """);
        // Both are reported: NoInterface lacks IMessagePackSurrogate<Target>, and NoConstructor's
        // only constructor is private.
        Assert.Equal(["MPSG003", "MPSG003"], run.Diagnostics.Select(d => d.Id));
        Assert.Empty(run.GeneratedTrees);
    }

    [Fact]
    public void SerializableFactoryNeedsEveryDeclarationPartial()
    {
        var (run, output) = Compiler.Generate("""
            using MessagePack;
            [SerializableFactory(typeof(System.Collections.Generic.List<int>))] public class Closed { }
            public class Outer { [SerializableFactory] public partial class Inner { } }
            namespace N { public partial class Host { [SerializableFactory(typeof(System.Collections.Generic.List<int>))] public partial class Nested { } } }
            """);
        // Closed fails on itself and Outer.Inner fails on Outer, even though its attribute has no
        // arguments.
        Assert.Equal(["MPSG004", "MPSG004"], run.Diagnostics.Select(d => d.Id));
        Assert.Equal("N_Host_Nested.g.cs", Assert.Single(run.Results.Single().GeneratedSources).HintName);
        // The generated part, which reopens namespace N and Host, must compile cleanly.
        Assert.Empty(output.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error));
    }

    // A pattern union over int: its case needs no formatter of the source's own.
    private static string Union(string name) =>
        $"[UnionTag(0, typeof(int))] public struct {name} {{ public {name}(int value) => Value = value; public object? Value {{ get; }} }}\n";
}
