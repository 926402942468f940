using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Xunit;

namespace MessagePack.SourceGenerator.Tests;

public class TypeHashTests
{
    // The factory's buckets are chosen at build time and searched at run time: the two hashes
    // must agree on every shape, each of which takes its own branch.
    [Fact]
    public void BuildTimeHashAgreesWithRunTimeHash()
    {
        var writer = CodeWriter.Rent();
        TypeHash.EmitRuntimeMethod(writer);
        var (_, compilation) = Compiler.Generate($$"""
            public class Outer<T> { public class Inner<U> { } }
            public static class Probe
            {
                public static readonly System.Type[] Types = { typeof(Probe), typeof(Outer<int>.Inner<string>), typeof(System.Collections.Generic.List<>), typeof(int[,]), typeof(object) };
                public static uint Hash(System.Type type) => MessagePackTypeHash(type);
            {{writer.ToStringAndReturn()}}
            }
            """);
        var tree = compilation.SyntaxTrees.First();
        var model = compilation.GetSemanticModel(tree);
        var symbols = tree.GetRoot().DescendantNodes().OfType<TypeOfExpressionSyntax>().Select(t => model.GetTypeInfo(t.Type).Type!).ToArray();

        // dynamic is System.Object at run time.
        symbols[^1] = compilation.DynamicType;
        var probe = Compiler.Load(compilation).GetType("Probe")!;
        var hash = probe.GetMethod("Hash")!;
        var types = (Type[])probe.GetField("Types")!.GetValue(null)!;
        Assert.Equal(types.Select(t => (uint)hash.Invoke(null, [t])!), symbols.Select(TypeHash.Of));
    }
}
