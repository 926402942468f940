/*
 * Generates the C# source of formatter factories as text. EmitFactory sorts the object, union,
 * attribute and surrogate models ordinally and maps each open generic type to its formatter
 * reference. It then builds a priority-ordered list of type checks, which EmitCreateFormatter
 * writes as one generic CreateFormatter. That method is flat below 64 checks and split into hashed
 * buckets from 64 up. A second emitted class registers the types with
 * SourceGeneratedFormatterFactory from a module initializer. EmitSerializableFactory reuses the
 * same dispatcher for a declared factory whose only candidates are its harvested instantiations.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace MessagePack.SourceGenerator;

internal static class FactoryEmitter
{
    // Type lookups are split into buckets by a hash of the queried type, so a lookup of a
    // served type touches only one bucket of switch arms instead of the arms of every type
    // the assembly serializes.
    private const int BucketingThreshold = 64;

    /// <summary>
    /// The bucket count is the candidate count divided by this, rounded up, so each bucket averages
    /// about four checks; 64 candidates give 16 buckets.
    /// </summary>
    private const int TypesPerBucket = 4;

    // An empty formatter reference marks a generated formatter nested in its closed type.
    private const string NestedGenericFormatter = "";

    /// <summary>
    /// Every input is reordered ordinally by name before anything is written, so the same set of
    /// models gives the same text whatever order the arrays arrive in.
    /// </summary>
    public static string EmitFactory(ImmutableArray<(ObjectModel? Object, UnionModel? Union)> models,
        ImmutableArray<AttributeFormatterTypeModel> attributeModels,
        ImmutableArray<SurrogateTargetSite> surrogateModels)
    {
        // One surrogate per target type: when several surrogates name the same target, the one
        // whose surrogate type name sorts first ordinally is kept and the rest are dropped.
        SurrogateTargetSite[] orderedSurrogates = surrogateModels
            .GroupBy(m => m.TargetTypeName, StringComparer.Ordinal)
            .Select(group => group.OrderBy(m => m.SurrogateTypeName, StringComparer.Ordinal).First())
            .OrderBy(m => m.TargetTypeName, StringComparer.Ordinal)
            .ToArray();

        // Objects and unions are only sorted, not deduplicated; a pair can carry an object, a
        // union, both or neither, and each non-null side is taken separately.
        ObjectModel[] orderedObjects = models
            .Where(pair => pair.Object is not null)
            .Select(pair => pair.Object!)
            .OrderBy(m => m.FullTypeName, StringComparer.Ordinal)
            .ToArray();
        UnionModel[] orderedUnions = models
            .Where(pair => pair.Union is not null)
            .Select(pair => pair.Union!)
            .OrderBy(m => m.FullTypeName, StringComparer.Ordinal)
            .ToArray();
        AttributeFormatterTypeModel[] orderedAttributes = attributeModels
            .OrderBy(m => m.FullTypeName, StringComparer.Ordinal)
            .ToArray();

        // Maps an open generic type to the formatter that serves its closed instantiations, with
        // the empty marker meaning the formatter is nested in the closed type. Later writes
        // overwrite earlier ones, so for a shared open type a union beats an object, and among
        // objects the last in ordinal order wins.
        var genericByOpen = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var m in orderedObjects)
        {
            // A non-empty open formatter name marks a generic definition; non-generic models are
            // skipped here.
            if (m.OpenFormatterTypeOf.Length > 0)
            {
                genericByOpen[m.OpenTypeOf] = m.EmitNested ? NestedGenericFormatter : m.FormatterReference;
            }
        }

        foreach (var m in orderedUnions)
        {
            if (m.OpenFormatterTypeOf.Length > 0)
            {
                genericByOpen[m.OpenTypeOf] = "global::MessagePack.Generated." + m.FormatterName;
            }
        }

        // Closed instantiations are deduplicated by closed name, keeping the first seen (objects
        // before unions, each in ordinal order). Any whose open type has no entry in genericByOpen
        // is dropped, which keeps the genericByOpen lookup in the harvested-generic loop from
        // failing.
        HarvestedGenericModel[] orderedHarvestedGenerics = orderedObjects
            .SelectMany(m => m.HarvestedGenerics)
            .Concat(orderedUnions.SelectMany(m => m.HarvestedGenerics))
            .GroupBy(h => h.ClosedTypeName, StringComparer.Ordinal)
            .Select(g => g.First())
            .Where(h => genericByOpen.ContainsKey(h.OpenTypeOf))
            .OrderBy(h => h.ClosedTypeName, StringComparer.Ordinal)
            .ToArray();

        // Built-in instantiations carry their own construction expression, so they need no
        // open-type filter, only deduplication by closed name.
        HarvestedBuiltInModel[] orderedHarvestedBuiltIns = orderedObjects
            .SelectMany(m => m.HarvestedBuiltIns)
            .Concat(orderedUnions.SelectMany(m => m.HarvestedBuiltIns))
            .GroupBy(h => h.ClosedTypeName, StringComparer.Ordinal)
            .Select(g => g.First())
            .OrderBy(h => h.ClosedTypeName, StringComparer.Ordinal)
            .ToArray();

        // The rented writer is handed back by ToStringAndReturn at the end of the method.
        CodeWriter writer = CodeWriter.Rent();
        writer.FileHeader();
        writer.Line();

        using (writer.Block("namespace MessagePack.Generated"))
        {
            ObjectEmitter.Names.EmitUsings(writer, generic: false);

            writer.Line("internal sealed class GeneratedMessagePackFormatterFactory : MessagePackFormatterFactory");
            // The class scope is held in a variable rather than a using block because it must
            // close after the dispatch is written and before the registration class, which is its
            // sibling.
            var classScope = writer.OpenScope();

            writer.Line("public static readonly GeneratedMessagePackFormatterFactory Instance = new GeneratedMessagePackFormatterFactory();");
            writer.Line();
            writer.Line("GeneratedMessagePackFormatterFactory()");
            // Opening and at once disposing a scope writes an empty body; with no modifier the
            // constructor is private, so Instance is the way to get the factory.
            writer.OpenScope().Dispose();

            writer.Line();

            // the candidate types, in resolution-priority order: attribute formatters,
            // surrogates, generated formatters, then harvested instantiations
            var candidates = new List<(uint TypeHash, string[] Statements)>();

            // A factory-backed attribute formatter is asked through its factory: on net9+ via the
            // base type's generic CreateFormatter, downlevel via the overload taking the buffer
            // types as Type values. The continue skips the plain FormatterNew check for that
            // model.
            foreach (var model in orderedAttributes)
            {
                var factoryNew = model.Custom.FactoryNew;
                if (factoryNew is not null)
                {
                    candidates.Add((model.TypeHash, [
                        "#if NET9_0_OR_GREATER",
                        "if (type == typeof(" + model.FullTypeName + ")) return ((global::MessagePack.MessagePackFormatterFactory)" + factoryNew + ").CreateFormatter<TWriteBuffer, TReadBuffer>(type);",
                        "#else",
                        "if (type == typeof(" + model.FullTypeName + ")) return " + factoryNew + ".CreateFormatter(typeof(TWriteBuffer), typeof(TReadBuffer), type);",
                        "#endif",
                    ]));
                    continue;
                }

                candidates.Add((model.TypeHash, [
                    "if (type == typeof(" + model.FullTypeName + ")) return " + model.Custom.FormatterNew + ";",
                ]));
            }

            // Each surrogate check builds a SurrogateFormatter closed over the buffer pair, the
            // target type and its surrogate type.
            foreach (var model in orderedSurrogates)
            {
                candidates.Add((model.TargetTypeHash, [
                    "if (type == typeof(" + model.TargetTypeName + ")) return new global::MessagePack.Formatters.SurrogateFormatter<TWriteBuffer, TReadBuffer, " + model.TargetTypeName + ", " + model.SurrogateTypeName + ">();",
                ]));
            }

            // Only non-generic objects get a direct check; a generic definition is reached through
            // its harvested closed instantiations.
            foreach (var model in orderedObjects)
            {
                if (model.OpenFormatterTypeOf.Length == 0)
                {
                    candidates.Add((model.TypeHash, [
                        "if (type == typeof(" + model.FullTypeName + ")) return new " + model.FormatterReference + "<TWriteBuffer, TReadBuffer>();",
                    ]));
                }
            }

            foreach (var model in orderedUnions)
            {
                if (model.OpenFormatterTypeOf.Length == 0)
                {
                    candidates.Add((model.TypeHash, [
                        "if (type == typeof(" + model.FullTypeName + ")) return new global::MessagePack.Generated." + model.FormatterName + "<TWriteBuffer, TReadBuffer>();",
                    ]));
                }
            }

            foreach (var harvested in orderedHarvestedGenerics)
            {
                // The lookup always finds the key because orderedHarvestedGenerics was filtered on
                // genericByOpen.
                candidates.Add((harvested.TypeHash, [
                    "if (type == typeof(" + harvested.ClosedTypeName + ")) return " + ClosedFormatterConstruction(genericByOpen[harvested.OpenTypeOf], harvested) + ";",
                ]));
            }

            foreach (var harvested in orderedHarvestedBuiltIns)
            {
                candidates.Add((harvested.TypeHash, [
                    "if (type == typeof(" + harvested.ClosedTypeName + ")) return " + harvested.FormatterConstruction + ";",
                ]));
            }

            // In flat form the checks run in candidate order, so the first matching check wins; in
            // bucketed form each bucket keeps that same relative order.
            EmitCreateFormatter(writer, candidates);

            writer.Line();

            // The callback adds direct dispatch lines only for attribute types whose custom
            // formatter comes from a factory, forwarding the runtime buffer types and value type
            // to that factory.
            BufferPairs.AppendCreateFormatterDispatch(writer, writer =>
            {
                // only the attributes with a factory-backed custom formatter are
                // asked directly
                foreach (AttributeFormatterTypeModel model in orderedAttributes)
                {
                    string? factoryNew = model.Custom.FactoryNew;
                    if (factoryNew is not null)
                    {
                        writer.Line("if (valueType == typeof(" + model.FullTypeName + ")) return ((global::MessagePack.MessagePackFormatterFactory)" + factoryNew + ").CreateFormatter(writeBufferType, readBufferType, valueType);");
                    }
                }
            });

            classScope.Dispose();

            writer.Line();
            writer.Line("internal static class GeneratedMessagePackRegistration");

            // Registration runs in the same category order as the candidates: attributes,
            // surrogates, objects, unions, then harvested closed types.
            using (writer.OpenScope())
            {
                writer.Line("// The default options resolve through SourceGeneratedFormatterFactory, so");
                writer.Line("// generated types work without manual registration; an explicit chain composes");
                writer.Line("// SourceGeneratedFormatterFactory.Instance (this class is internal and exists once per");
                writer.Line("// assembly under this name, so a reference across InternalsVisibleTo is ambiguous, CS0436).");
                writer.Line("[global::System.Runtime.CompilerServices.ModuleInitializer]");
                writer.Line("internal static void Register()");

                using (writer.OpenScope())
                {
                    foreach (AttributeFormatterTypeModel model in orderedAttributes)
                    {
                        writer.Line("SourceGeneratedFormatterFactory.Instance.Register<" + model.FullTypeName + ">(GeneratedMessagePackFormatterFactory.Instance);");
                    }

                    foreach (SurrogateTargetSite model in orderedSurrogates)
                    {
                        writer.Line("SourceGeneratedFormatterFactory.Instance.Register<" + model.TargetTypeName + ">(GeneratedMessagePackFormatterFactory.Instance);");
                    }

                    foreach (ObjectModel model in orderedObjects)
                    {
                        // A generic definition is registered once as an open type paired with its
                        // open formatter instead of once per closed type.
                        writer.Line(model.OpenFormatterTypeOf.Length == 0
                            ? "SourceGeneratedFormatterFactory.Instance.Register<" + model.FullTypeName + ">(GeneratedMessagePackFormatterFactory.Instance);"
                            : "SourceGeneratedFormatterFactory.Instance.RegisterOpenGeneric(typeof(" + model.OpenTypeOf + "), typeof(" + model.OpenFormatterTypeOf + "));");
                    }

                    foreach (UnionModel model in orderedUnions)
                    {
                        writer.Line(model.OpenFormatterTypeOf.Length == 0
                            ? "SourceGeneratedFormatterFactory.Instance.Register<" + model.FullTypeName + ">(GeneratedMessagePackFormatterFactory.Instance);"
                            : "SourceGeneratedFormatterFactory.Instance.RegisterOpenGeneric(typeof(" + model.OpenTypeOf + "), typeof(" + model.OpenFormatterTypeOf + "));");
                    }

                    foreach (HarvestedGenericModel harvested in orderedHarvestedGenerics)
                    {
                        writer.Line("SourceGeneratedFormatterFactory.Instance.RegisterHarvested<" + harvested.ClosedTypeName + ">(GeneratedMessagePackFormatterFactory.Instance);");
                    }

                    foreach (HarvestedBuiltInModel harvested in orderedHarvestedBuiltIns)
                    {
                        writer.Line("SourceGeneratedFormatterFactory.Instance.RegisterHarvested<" + harvested.ClosedTypeName + ">(GeneratedMessagePackFormatterFactory.Instance);");
                    }
                }
            }
        }

        return writer.ToStringAndReturn();
    }

    // One dispatching CreateFormatter: the candidates are partitioned into buckets by a
    // hash of the type, and a lookup runs the bucket the query hashes to first. A type it
    // serves lives in that bucket; only on a miss are the other buckets consulted.
    private static void EmitCreateFormatter(CodeWriter writer, List<(uint TypeHash, string[] Statements)> entries)
    {
        // The signature comes first and is shared by both body forms below it.
        AppendGenericCreateFormatterSignature(writer);

        // Below the threshold the body is a plain run of every check followed by return null; no
        // hash method or bucket helpers are emitted.
        if (entries.Count < BucketingThreshold)
        {
            using (writer.OpenScope())
            {
                foreach ((uint _, string[] statements) in entries)
                {
                    foreach (string statement in statements)
                    {
                        writer.Line(statement);
                    }
                }

                writer.Line("return null;");
            }

            return;
        }

        // Ceiling division: 65 candidates give (65 + 3) / 4 = 17 buckets.
        int bucketCount = (entries.Count + TypesPerBucket - 1) / TypesPerBucket;
        var buckets = new List<string[]>[bucketCount];
        // Each candidate goes into bucket TypeHash mod bucketCount, and the emitted runtime method
        // must compute the same hash for a served type to be found in its first bucket. Lists are
        // created on first use, so a bucket that receives nothing stays null.
        foreach ((uint typeHash, string[] statements) in entries)
        {
            (buckets[typeHash % (uint)bucketCount] ??= []).Add(statements);
        }

        using (writer.OpenScope())
        {
            writer.Line("// the types are split into buckets by a hash of the type, so that a lookup touches the");
            writer.Line("// formatters of one bucket instead of every formatter of the assembly");
            // The emitted lookup tries the home bucket first. On a miss it scans every other
            // bucket, so an unserved type costs a pass over all buckets before null is returned.
            writer.Line($"var bucket = (int)({TypeHash.RuntimeMethodName}(type) % (uint)MessagePackBucketCount);");
            writer.Line("var formatter = MessagePackCreateFormatterInBucket<TWriteBuffer, TReadBuffer>(bucket, type);");
            writer.Line("if (formatter != null) return formatter;");
            writer.Line("// not in its bucket: a type this factory does not serve, which the other buckets confirm");
            writer.Line("for (int i = 0; i < MessagePackBucketCount; i++)");

            using (writer.OpenScope())
            {
                writer.Line("if (i == bucket) continue;");
                writer.Line("formatter = MessagePackCreateFormatterInBucket<TWriteBuffer, TReadBuffer>(i, type);");
                writer.Line("if (formatter != null) return formatter;");
            }

            writer.Line("return null;");
        }

        writer.Line();
        // The constant is a class member placed after CreateFormatter, so both the lookup and the
        // loop bound read it.
        writer.Line($"const int MessagePackBucketCount = {bucketCount};");
        writer.Line();
        writer.Line("static object? MessagePackCreateFormatterInBucket<TWriteBuffer, TReadBuffer>(int bucket, global::System.Type type)");

        // Each helper repeats the buffer constraints because its type parameters are its own, not
        // those of CreateFormatter.
        AppendBufferConstraints(writer);

        using (writer.OpenScope())
        {
            // The switch gets a case only for non-empty buckets; any other index falls through to
            // return null.
            writer.Line("switch (bucket)");

            using (writer.OpenScope())
            {
                for (int i = 0; i < bucketCount; i++)
                {
                    if (buckets[i] is not null)
                    {
                        writer.Line($"case {i}: return MessagePackBucket{i}<TWriteBuffer, TReadBuffer>(type);");
                    }
                }
            }

            writer.Line("return null;");
        }

        // One helper per non-empty bucket, named by its index so the switch cases above match it.
        for (int i = 0; i < bucketCount; i++)
        {
            List<string[]>? statements = buckets[i];
            if (statements is null)
            {
                continue;
            }

            writer.Line();
            writer.Line($"static object? MessagePackBucket{i}<TWriteBuffer, TReadBuffer>(global::System.Type type)");

            AppendBufferConstraints(writer);

            using (writer.OpenScope())
            {
                foreach (string[] chunk in statements)
                {
                    foreach (string statement in chunk)
                    {
                        writer.Line(statement);
                    }
                }

                writer.Line("return null;");
            }
        }

        writer.Line();
        // The runtime hash method is emitted only in the bucketed form, the one place the
        // generated code calls it.
        TypeHash.EmitRuntimeMethod(writer);
    }

    // The bucketed CreateFormatter sites call the helpers their peers define, each carrying its
    // own buffer-pair constraints: inside the generic method the type parameters are the method's
    // own, so C# does not inherit them.
    private static void AppendBufferConstraints(CodeWriter writer)
    {
        // The indent places the constraint clauses under the helper's signature line.
        writer.Indent();
        ObjectEmitter.EmitBufferConstraints(writer, ObjectEmitter.Names.Qualified);
        writer.Unindent();
    }

    /// <summary>
    /// The preprocessor lines are written into the output, so both signatures are present and the
    /// body that follows #endif serves either one.
    /// </summary>
    private static void AppendGenericCreateFormatterSignature(CodeWriter writer)
    {
        writer.Line("// one method, two signatures: net9+ overrides the base virtual (constraints");
        writer.Line("// inherited); downlevel has no base member, so the constraints are spelled out.");
        writer.Line("#if NET9_0_OR_GREATER");
        writer.Line("public override object? CreateFormatter<TWriteBuffer, TReadBuffer>(global::System.Type type)");
        writer.Line("#else");
        writer.Line("public object? CreateFormatter<TWriteBuffer, TReadBuffer>(global::System.Type type)");
        writer.Indent();
        writer.Line("where TWriteBuffer : struct, global::SerializerFoundation.IWriteBuffer");
        writer.Line("where TReadBuffer : struct, global::SerializerFoundation.IReadBuffer");
        writer.Unindent();
        writer.Line("#endif");
    }

    // An open-generic formatter is constructed over the buffer pair and the closed type
    // arguments; otherwise the generated formatter nested in the closed type is used.
    private static string ClosedFormatterConstruction(string openFormatter, HarvestedGenericModel instantiation)
    {
        // With a formatter reference F and type arguments int and string, this yields "new
        // F<TWriteBuffer, TReadBuffer, int, string>()".
        if (openFormatter.Length != 0)
        {
            // the closed instantiation spelled out
            return "new " + openFormatter + "<TWriteBuffer, TReadBuffer, " + string.Join(", ", instantiation.TypeArguments) + ">()";
        }

        // An empty reference selects the formatter nested in the closed type, closed over the
        // buffer pair only.
        return "new " + instantiation.ClosedTypeName + ".GeneratedMessagePackFormatter<TWriteBuffer, TReadBuffer>()";
    }

    // A serializable factory implementation. Its declaration chain is opened in order; the
    // innermost declaration adds the MessagePackFormatterFactory base and carries the
    // singleton, the buffer-pair dispatcher and, when there are harvested instantiations,
    // the module registration.
    public static string EmitSerializableFactory(
        SerializableFactoryModel model,
        ImmutableArray<(ObjectModel? Object, UnionModel? Union)> models)
    {
        // the open-generic formatter reference of each open type
        var genericByOpen = new Dictionary<string, string>(StringComparer.Ordinal);
        // Unlike EmitFactory, models are taken in input order without sorting, so for a shared
        // open type the last model seen wins. The property patterns also reject a null
        // OpenFormatterTypeOf.
        foreach ((ObjectModel? obj, UnionModel? union) in models)
        {
            if (obj is not null && obj.OpenFormatterTypeOf is { Length: > 0 })
            {
                genericByOpen[obj.OpenTypeOf] = obj.EmitNested ? NestedGenericFormatter : obj.FormatterReference;
            }

            if (union is not null && union.OpenFormatterTypeOf is { Length: > 0 })
            {
                genericByOpen[union.OpenTypeOf] = "global::MessagePack.Generated." + union.FormatterName;
            }
        }

        // Only the factory's own harvested generics are used, filtered so each has a formatter
        // reference and sorted by closed name; they are not deduplicated.
        HarvestedGenericModel[] orderedHarvestedGenerics = model.HarvestedGenerics
            .Where(h => genericByOpen.ContainsKey(h.OpenTypeOf))
            .OrderBy(h => h.ClosedTypeName, StringComparer.Ordinal)
            .ToArray();

        CodeWriter writer = CodeWriter.Rent();
        writer.FileHeader();
        writer.Line();

        // open the declaration chain: each later scope is opened inside the earlier one
        string[] declarations = model.Declarations.ToArray();
        // Each opened block is kept so the chain can be closed innermost first at the end; at
        // least one declaration is needed, since the last one is indexed directly.
        var scopes = new List<CodeWriter.BlockScope>(declarations.Length);
        for (int i = 0; i < declarations.Length - 1; i++)
        {
            scopes.Add(writer.Block(declarations[i]));
        }

        // Only the innermost declaration gains the MessagePackFormatterFactory base, which is the
        // type the singleton, dispatcher and initializer are written into.
        scopes.Add(writer.Block(declarations[declarations.Length - 1] + " : global::MessagePack.MessagePackFormatterFactory"));

        writer.Line("public static readonly " + model.FullTypeName + " Instance = new " + model.FullTypeName + "();");
        writer.Line();

        // the harvested instantiations are the candidates of the dispatcher
        var candidates = new List<(uint TypeHash, string[] Statements)>();

        foreach (HarvestedGenericModel harvested in orderedHarvestedGenerics)
        {
            candidates.Add((harvested.TypeHash, [
                "if (type == typeof(" + harvested.ClosedTypeName + ")) return " + ClosedFormatterConstruction(genericByOpen[harvested.OpenTypeOf], harvested) + ";",
            ]));
        }

        // Built-in instantiations keep the model's order here, after the generic ones.
        foreach (HarvestedBuiltInModel harvested in model.HarvestedBuiltIns)
        {
            candidates.Add((harvested.TypeHash, [
                "if (type == typeof(" + harvested.ClosedTypeName + ")) return " + harvested.FormatterConstruction + ";",
            ]));
        }

        EmitCreateFormatter(writer, candidates);

        writer.Line();

        // With no callback, the dispatch has no extra direct-factory lines.
        BufferPairs.AppendCreateFormatterDispatch(writer, null);

        // Both kinds of harvested names are merged into one ordinal order for registration.
        string[] harvestedNames = orderedHarvestedGenerics.Select(h => h.ClosedTypeName)
            .Concat(model.HarvestedBuiltIns.Select(h => h.ClosedTypeName))
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();

        // The module initializer is written only when there is something to register.
        if (harvestedNames.Length != 0)
        {
            // the harvested instantiations are registered when the module loads
            writer.Line();
            writer.Line("[global::System.Runtime.CompilerServices.ModuleInitializer]");
            writer.Line("internal static void RegisterMessagePackRoots()");

            using (writer.OpenScope())
            {
                foreach (string name in harvestedNames)
                {
                    // Each closed type is registered with the shared
                    // SourceGeneratedFormatterFactory, naming this factory's singleton as the one
                    // that builds it.
                    writer.Line("global::MessagePack.SourceGeneratedFormatterFactory.Instance.RegisterHarvested<" + name + ">(Instance);");
                }
            }
        }

        // Disposing in reverse order writes the closing braces innermost first, matching the order
        // the blocks were opened.
        for (int i = scopes.Count - 1; i >= 0; i--)
        {
            scopes[i].Dispose();
        }

        return writer.ToStringAndReturn();
    }
}
