using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace MessagePack.SourceGenerator.Generators;

/// <summary>
/// The generator that the compiler calls: it parses the attributed types into models and hands
/// them to the emitters, under the language gate and with case twins' hint names kept apart.
/// </summary>
[Generator(LanguageNames.CSharp)]
public sealed class MessagePackGenerator : IIncrementalGenerator
{
    private const string FactoryHintName = "GeneratedMessagePackFormatterFactory.g.cs";

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var unions = context.SyntaxProvider.ForAttributeWithMetadataName(
            "MessagePack.UnionTagAttribute", static (node, _) => node is TypeDeclarationSyntax, static (ctx, _) => ModelParser.Union(ctx));
        var attributes = context.SyntaxProvider.ForAttributeWithMetadataName(
            "MessagePack.MessagePackFormatterAttribute", static (node, _) => node is BaseTypeDeclarationSyntax, static (ctx, _) => ModelParser.AttributeFormatter(ctx));
        var surrogates = context.SyntaxProvider.ForAttributeWithMetadataName(
            "MessagePack.MessagePackSurrogateAttribute", static (node, _) => node is TypeDeclarationSyntax, static (ctx, _) => ModelParser.Surrogate(ctx));
        var factories = context.SyntaxProvider.ForAttributeWithMetadataName(
            "MessagePack.SerializableFactoryAttribute", static (node, _) => node is ClassDeclarationSyntax, static (ctx, _) => ModelParser.SerializableFactory(ctx));

        var inputs = unions.Collect().Combine(attributes.Collect()).Combine(surrogates.Collect()).Combine(factories.Collect())
            .Select(static (all, _) => new Inputs(
                new(all.Left.Left.Left.ToArray()),
                new(all.Left.Left.Right.OfType<AttributeFormatterTypeModel>().ToArray()),
                new(all.Left.Right.ToArray()),
                new(all.Right.ToArray())));

        // The hint names of every file that would be generated: empty exactly when nothing would
        // be, which is when the gate must stay silent.
        var names = inputs.SelectMany(static (m, _) => m.Files().Select(static f => f.HintName));
        var twins = HintNames.CaseTwins(names);
        var belowFloor = LanguageGate.BelowFloor(context, names);

        context.RegisterSourceOutput(inputs.Combine(twins).Combine(belowFloor).Combine(LanguageGate.Create(context)), static (spc, all) =>
        {
            var (((m, twins), belowFloor), gate) = all;
            foreach (var diagnostic in m.Diagnostics())
            {
                spc.ReportDiagnostic(diagnostic.ToDiagnostic());
            }

            var files = m.Files().ToArray();

            // BelowFloor has already warned of the C# 9 floor; the C# 13 floor is warned of here.
            if (belowFloor || files.Length == 0)
            {
                return;
            }

            if (gate.MinVersion != 0)
            {
                spc.ReportDiagnostic(LanguageGate.Diagnostic(gate));
                return;
            }

            foreach (var (hintName, emit) in files)
            {
                spc.AddSource(HintNames.Distinguish(hintName, twins), emit());
            }
        });
    }

    /// <summary>Everything the attributes of one compilation gave, compared by value.</summary>
    private sealed record Inputs(
        EquatableArray<UnionParseResult> Unions,
        EquatableArray<AttributeFormatterTypeModel> Attributes,
        EquatableArray<SurrogateParseResult> Surrogates,
        EquatableArray<(FactoryBridgeModel Bridge, SerializableFactoryModel? Model)> Factories)
    {
        public IEnumerable<DiagnosticInfo> Diagnostics() =>
            this.Unions.SelectMany(static u => u.Diagnostics)
                .Concat(this.Surrogates.SelectMany(static s => s.Diagnostics))
                .Concat(this.Factories.Select(static f => f.Bridge.Diagnostic).OfType<DiagnosticInfo>());

        // Each file's hint name, and how to write it. A union with a diagnostic (two cases under
        // one tag) gets no formatter: its switch could not hold two equal labels.
        public IEnumerable<(string HintName, Func<string> Emit)> Files()
        {
            var unions = this.Unions.Where(static u => !u.Diagnostics.Any())
                .Select(static u => ((ObjectModel?)null, (UnionModel?)u.Model))
                .ToImmutableArray();
            var sites = this.Surrogates.SelectMany(static s => s.Sites).ToImmutableArray();
            foreach (var (_, union) in unions)
            {
                yield return (union!.FormatterName + ".g.cs", () => UnionEmitter.EmitFormatter(union));
            }

            if (unions.Length + this.Attributes.Count() + sites.Length > 0)
            {
                yield return (FactoryHintName, () => FactoryEmitter.EmitFactory(unions, this.Attributes.ToImmutableArray(), sites));
            }

            foreach (var (bridge, model) in this.Factories)
            {
                if (model is not null)
                {
                    yield return (bridge.HintName, () => FactoryEmitter.EmitSerializableFactory(model, unions));
                }
            }
        }
    }
}
