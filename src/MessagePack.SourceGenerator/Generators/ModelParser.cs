/*
 * Reads the attributed symbols behind unions, formatter-naming attributes, surrogates and
 * serializable factories into models, returning any diagnostics beside the model instead of
 * throwing. Union picks a class-hierarchy or pattern shape from how the cases relate to the root.
 * Surrogate keeps only the sites that meet the surrogate contract. SerializableFactory refuses a
 * type whose enclosing declarations are not all partial. Union and SerializableFactory both hand
 * their types to Harvest, which finds the closed generic instantiations and List<T> uses that need
 * arms of their own.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace MessagePack.SourceGenerator.Generators;

/// <summary>
/// Turns the attributed symbols into the value-equatable models that the emitters take. Types are
/// written global-qualified, so the generated code means the same wherever it lands.
/// </summary>
internal static class ModelParser
{
    /// <summary>
    /// Builds one UnionModel per attributed root with one case per usable UnionTag(tag, type). Case
    /// order follows attribute order, and a repeated tag keeps the first case and reports MPSG002
    /// for each later one.
    /// </summary>
    public static UnionParseResult Union(GeneratorAttributeSyntaxContext ctx)
    {
        var root = (INamedTypeSymbol)ctx.TargetSymbol;
        var cases = new List<UnionCaseModel>();
        var caseTypes = new List<ITypeSymbol>();
        var diagnostics = new List<DiagnosticInfo>();
        foreach (var attribute in ctx.Attributes)
        {
            var arguments = attribute.ConstructorArguments;
            // An attribute whose arguments did not bind to an int and a type is skipped without a
            // diagnostic of the generator's own.
            if (arguments.Length != 2 || arguments[0].Value is not int tag || arguments[1].Value is not ITypeSymbol type)
            {
                continue;
            }

            // typeof(Ok<>) stands for the case over the root's own type parameters.
            if (type is INamedTypeSymbol { IsUnboundGenericType: true } open)
            {
                // On root Result<T>, typeof(Ok<>) becomes Ok<T> with the root's own T. The open
                // case must have the root's arity for Construct to take these arguments.
                type = open.OriginalDefinition.Construct([.. root.TypeArguments]);
            }

            // A repeated tag does not count toward cases, so the case indices stay dense.
            if (cases.Any(c => c.Tag == tag))
            {
                diagnostics.Add(new(Diagnostics.DuplicateUnionTag, $"Union tag {tag} is declared twice on '{root.ToDisplayString()}'; no formatter is generated for it.", At(attribute)));
                continue;
            }

            // Serialize declares locals named case{index}, so the fields take another name.
            cases.Add(new(tag, Name(type), type.IsValueType, $"formatter{cases.Count}"));
            caseTypes.Add(type);
        }

        // Cases that derive from the root make a class hierarchy. A case of a generic root may
        // derive from one construction of it (Ok : Result<int>): the emitter casts such cases
        // through object and checks them at run time.
        bool pattern = !caseTypes.All(c => c.AllInterfaces.Concat(BaseTypes(c)).Any(t => Same(t.OriginalDefinition, root.OriginalDefinition)));
        // A pattern root with no Value member of its own or on a base class takes the first
        // interface that declares Value. If no interface has one either, provider stays null and
        // valueOwner is the root.
        INamedTypeSymbol? provider = pattern && !Members(root, "Value").Any()
            ? root.AllInterfaces.FirstOrDefault(static i => i.GetMembers("Value").Any())
            : null;
        var valueOwner = provider ?? root;
        // Every case needs a bool TryGetValue(out Case) on the value owner or its bases, matched
        // by exact type. Example: cases int and string need both TryGetValue(out int) and
        // TryGetValue(out string); if one overload is missing, nonBoxing is false for the whole
        // union.
        bool nonBoxing = pattern && caseTypes.All(c => Members(valueOwner, "TryGetValue").OfType<IMethodSymbol>().Any(m =>
            m.ReturnType.SpecialType == SpecialType.System_Boolean && m.Parameters.Length == 1 && m.Parameters[0].RefKind == RefKind.Out && Same(m.Parameters[0].Type, c)));

        var parameters = root.TypeParameters;
        // MetadataName keeps namespace, nesting and arity, and Identifier turns every other
        // character into '_'. So Ns.Outer+Result`1 gives Ns_Outer_Result_1Formatter, and a generic
        // Result and a plain Result in one namespace get different names.
        string formatterName = Identifier(MetadataName(root)) + "Formatter";
        bool generic = parameters.Length > 0;
        // Only the case types are harvested; the root itself is not passed in.
        var (harvestedGenerics, harvestedBuiltIns) = Harvest(caseTypes, ctx.SemanticModel.Compilation.Assembly);
        // The last two name strings are empty for a non-generic root. For a generic root they hold
        // the open root name and an open formatter name with two more slots than the root has
        // parameters: Result<T> gives Result_1Formatter<,,>.
        var model = new UnionModel(
            Name(root),
            TypeHash.Of(root),
            formatterName,
            pattern,
            root.IsValueType,
            provider is null ? null : Name(provider),
            nonBoxing,
            string.Join(", ", parameters.Select(static p => p.Name)),
            new(parameters.Select(WhereClause).OfType<string>().ToArray()),
            generic ? Name(root.ConstructUnboundGenericType()) : "",
            generic ? $"global::MessagePack.Generated.{formatterName}<{new string(',', parameters.Length + 1)}>" : "",
            new([.. cases]),
            harvestedGenerics,
            harvestedBuiltIns);
        // The model is returned even when tags were dropped; the diagnostics travel beside it.
        return new(model, new([.. diagnostics]));
    }

    /// <summary>
    /// The formatter type is the attribute's first constructor argument. If that argument is
    /// missing or unbound, or the target is not a named type, the method returns null and no model
    /// is made.
    /// </summary>
    public static AttributeFormatterTypeModel? AttributeFormatter(GeneratorAttributeSyntaxContext ctx)
    {
        if (ctx.TargetSymbol is not INamedTypeSymbol target || ctx.Attributes[0].ConstructorArguments.FirstOrDefault().Value is not INamedTypeSymbol formatter)
        {
            return null;
        }

        // A factory-backed formatter is asked for the type; any other is open over the buffers.
        var factoryBase = ctx.SemanticModel.Compilation.GetTypeByMetadataName("MessagePack.MessagePackFormatterFactory");
        // Type arguments are stripped from the display name so the emitted expression can supply
        // its own. A formatter Fmt<,> therefore becomes new global::Ns.Fmt<TWriteBuffer,
        // TReadBuffer>().
        string bare = formatter.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat.WithGenericsOptions(SymbolDisplayGenericsOptions.None));
        // A formatter counts as factory-backed only if it derives from MessagePackFormatterFactory
        // at any depth. If the compilation lacks that type, factoryBase is null, nothing matches,
        // and every formatter takes the open form.
        var custom = BaseTypes(formatter).Any(b => Same(b, factoryBase))
            ? new CustomFormatterModel(null, $"new {bare}()")
            : new CustomFormatterModel($"new {bare}<TWriteBuffer, TReadBuffer>()", null);
        return new(Name(target), TypeHash.Of(target), custom);
    }

    /// <summary>
    /// Makes one site per attribute on the surrogate class, so one surrogate may stand for several
    /// targets, each checked on its own. A site that fails the check gives MPSG003 instead of a
    /// site.
    /// </summary>
    public static SurrogateParseResult Surrogate(GeneratorAttributeSyntaxContext ctx)
    {
        var surrogate = (INamedTypeSymbol)ctx.TargetSymbol;
        var contract = ctx.SemanticModel.Compilation.GetTypeByMetadataName("MessagePack.IMessagePackSurrogate`1");

        // The emitted SurrogateFormatter requires IMessagePackSurrogate<Target> and new().
        bool constructible = !surrogate.IsAbstract && (surrogate.IsValueType
            || surrogate.InstanceConstructors.Any(static c => c.Parameters.IsEmpty && c.DeclaredAccessibility == Accessibility.Public));
        var sites = new List<SurrogateTargetSite>();
        var diagnostics = new List<DiagnosticInfo>();
        foreach (var attribute in ctx.Attributes)
        {
            if (attribute.ConstructorArguments.FirstOrDefault().Value is not ITypeSymbol target)
            {
                continue;
            }

            // The interface must be constructed over exactly this target; an implementation for a
            // base or derived type of the target does not count. If the contract type is absent
            // from the compilation, every site is reported.
            if (constructible && contract is not null && surrogate.AllInterfaces.Contains(contract.Construct(target), SymbolEqualityComparer.Default))
            {
                sites.Add(new(Name(target), TypeHash.Of(target), Name(surrogate), At(attribute)));
            }
            else
            {
                diagnostics.Add(new(Diagnostics.InvalidSurrogate, $"'{surrogate.ToDisplayString()}' cannot stand for '{target.ToDisplayString()}': a surrogate implements IMessagePackSurrogate<{target.ToDisplayString()}> and has a public parameterless constructor.", At(attribute)));
            }
        }

        return new(new([.. sites]), new([.. diagnostics]));
    }

    /// <summary>
    /// Always returns a bridge. When any enclosing declaration lacks partial, the bridge is a
    /// refusal carrying MPSG004 and the model is null.
    /// </summary>
    public static (FactoryBridgeModel Bridge, SerializableFactoryModel? Model) SerializableFactory(GeneratorAttributeSyntaxContext ctx)
    {
        var type = (INamedTypeSymbol)ctx.TargetSymbol;
        var declaration = (TypeDeclarationSyntax)ctx.TargetNode;

        // Outermost first; the generated part reopens every one of them, so each must be partial.
        var chain = declaration.AncestorsAndSelf().OfType<TypeDeclarationSyntax>().Reverse().ToArray();
        // The first non-partial declaration, counting from the outermost, is named in the message.
        // In class Outer { partial class Inner }, Outer is reported even though Inner is partial.
        if (chain.FirstOrDefault(static d => !d.Modifiers.Any(SyntaxKind.PartialKeyword)) is { } closed)
        {
            return (FactoryBridgeModel.Refused(new(Diagnostics.FactoryNotPartial, $"'{type.ToDisplayString()}' carries [SerializableFactory], so '{closed.Identifier.Text}' must be declared partial.", LocationInfo.From(declaration.Identifier.GetLocation()))), null);
        }

        // ContainingDeclarations drops the last element, which is the type itself, and keeps each
        // outer type's parameter list. The hint name runs MetadataName through Identifier, so
        // N.Host+Nested becomes N_Host_Nested.g.cs.
        var bridge = new FactoryBridgeModel(
            type.ContainingNamespace.IsGlobalNamespace ? null : type.ContainingNamespace.ToDisplayString(),
            new(chain.Take(chain.Length - 1).Select(static d => $"partial {d.Keyword.Text} {d.Identifier.Text}{d.TypeParameterList}").ToArray()),
            declaration.Keyword.Text,
            type.Name,
            new(type.TypeParameters.Select(static p => p.Name).ToArray()),
            Identifier(MetadataName(type)) + ".g.cs");
        string ownTypeParameters = type.TypeParameters.IsEmpty ? "" : $"<{string.Join(", ", bridge.TypeParameterNames)}>";
        // Lists, outermost first, the headers that the generated part nests inside: the namespace
        // if there is one, each containing type, then the type itself with its parameters.
        string[] declarations =
        [
            .. bridge.Namespace is null ? [] : new[] { "namespace " + bridge.Namespace },
            .. bridge.ContainingDeclarations,
            $"partial {bridge.TypeKeyword} {bridge.Name}{ownTypeParameters}",
        ];

        // Roots come from every constructor argument of every attribute, with params arrays
        // flattened and non-type values dropped. An attribute with no arguments gives no roots,
        // and Harvest then returns empty arrays.
        var roots = ctx.Attributes.SelectMany(static a => a.ConstructorArguments)
            .SelectMany(static a => a.Kind == TypedConstantKind.Array ? a.Values : [a])
            .Select(static a => a.Value)
            .OfType<ITypeSymbol>();
        var (harvestedGenerics, harvestedBuiltIns) = Harvest(roots, ctx.SemanticModel.Compilation.Assembly);
        return (bridge, new(new(declarations), Name(type), harvestedGenerics, harvestedBuiltIns));
    }

    /// <summary>
    /// Walks the given types, their type arguments and array element types for the closed
    /// instantiations that need arms of their own: generics declared in this compilation, and
    /// List&lt;T&gt;. A type still holding a type parameter can't be named outside its declaration.
    /// </summary>
    private static (EquatableArray<HarvestedGenericModel>, EquatableArray<HarvestedBuiltInModel>) Harvest(IEnumerable<ITypeSymbol> types, IAssemblySymbol assembly)
    {
        var generics = new List<HarvestedGenericModel>();
        var builtIns = new List<HarvestedBuiltInModel>();
        // Walks depth-first with an explicit stack. A type met twice is recorded twice and
        // collapsed at the end by the records' equality.
        var pending = new Stack<ITypeSymbol>(types);
        while (pending.Count > 0)
        {
            var type = pending.Pop();
            // An array contributes only its element type: int[] adds nothing, and List<int>[] adds
            // List<int>.
            if (type is IArrayTypeSymbol array)
            {
                pending.Push(array.ElementType);
                continue;
            }

            if (type is not INamedTypeSymbol { Arity: > 0, IsUnboundGenericType: false } named)
            {
                continue;
            }

            // Arguments are queued before the open-parameter test. In Pair<T, List<int>>, the pair
            // itself is skipped but List<int> is still harvested.
            foreach (var argument in named.TypeArguments)
            {
                pending.Push(argument);
            }

            if (HasTypeParameter(named))
            {
                continue;
            }

            // List<T> is matched by its original definition's display name and gets a
            // ListFormatter arm over its element type. Any other generic qualifies only when
            // declared in this compilation's assembly, so one from another assembly adds nothing
            // here.
            if (named.OriginalDefinition.ToDisplayString() == "System.Collections.Generic.List<T>")
            {
                builtIns.Add(new(Name(named), TypeHash.Of(named), $"new global::MessagePack.Formatters.ListFormatter<TWriteBuffer, TReadBuffer, {Name(named.TypeArguments[0])}>()"));
            }
            else if (Same(named.OriginalDefinition.ContainingAssembly, assembly))
            {
                // Result<int> is recorded as global::Result<>, global::Result<int>, its hash and
                // the argument list [int]; FullyQualifiedFormat writes int as the keyword.
                generics.Add(new(Name(named.ConstructUnboundGenericType()), Name(named), TypeHash.Of(named), new(named.TypeArguments.Select(Name).ToArray())));
            }
        }

        return (new(generics.Distinct().ToArray()), new(builtIns.Distinct().ToArray()));
    }

    /// <summary>
    /// True when a type parameter appears anywhere inside the type, including in an outer type:
    /// Outer&lt;T&gt;.Inner holds T even though Inner has no arguments of its own.
    /// </summary>
    private static bool HasTypeParameter(ITypeSymbol type) => type switch
    {
        ITypeParameterSymbol => true,
        IArrayTypeSymbol array => HasTypeParameter(array.ElementType),
        INamedTypeSymbol named => named.TypeArguments.Any(HasTypeParameter) || (named.ContainingType is { } outer && HasTypeParameter(outer)),
        _ => false,
    };

    // The formatter repeats each constraint of the root, or the root could not be named in it.
    private static string? WhereClause(ITypeParameterSymbol parameter)
    {
        var constraints = new List<string>();
        // C# allows only one of class, unmanaged, struct and notnull and puts it first, so the
        // chain emits at most one of them.
        if (parameter.HasReferenceTypeConstraint)
        {
            constraints.Add("class");
        }
        else if (parameter.HasUnmanagedTypeConstraint)
        {
            constraints.Add("unmanaged");
        }
        else if (parameter.HasValueTypeConstraint)
        {
            constraints.Add("struct");
        }
        else if (parameter.HasNotNullConstraint)
        {
            constraints.Add("notnull");
        }

        // Type constraints come next and new() comes last, the order C# requires. Example: where T
        // : class, new() on Result<T> comes out unchanged.
        constraints.AddRange(parameter.ConstraintTypes.Select(Name));
        if (parameter.HasConstructorConstraint)
        {
            constraints.Add("new()");
        }

        // An unconstrained parameter gives null, which the caller's OfType<string> drops.
        return constraints.Count == 0 ? null : $"where {parameter.Name} : {string.Join(", ", constraints)}";
    }

    /// <summary>
    /// Yields base classes from the immediate one up to object. Interfaces are not included, and an
    /// interface or object itself yields nothing.
    /// </summary>
    private static IEnumerable<INamedTypeSymbol> BaseTypes(ITypeSymbol type)
    {
        for (var current = type.BaseType; current is not null; current = current.BaseType)
        {
            yield return current;
        }
    }

    /// <summary>
    /// Searches the type and its base classes but not its interfaces, which is why provider
    /// searches AllInterfaces separately.
    /// </summary>
    private static IEnumerable<ISymbol> Members(ITypeSymbol type, string name) =>
        new[] { type }.Concat(BaseTypes(type)).SelectMany(t => t.GetMembers(name));

    private static bool Same(ISymbol? left, ISymbol? right) => SymbolEqualityComparer.Default.Equals(left, right);

    private static string Name(ITypeSymbol type) => type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);

    /// <summary>
    /// ApplicationSyntaxReference is null for an attribute with no source syntax, and then null is
    /// passed to LocationInfo.From.
    /// </summary>
    private static LocationInfo? At(AttributeData attribute) => LocationInfo.From(attribute.ApplicationSyntaxReference?.GetSyntax().GetLocation());

    // Namespace, containing types and the arity suffix, such as "Ns.Outer+Result`1".
    private static string MetadataName(INamedTypeSymbol type) =>
        type.ContainingType is { } outer ? MetadataName(outer) + "+" + type.MetadataName
        : type.ContainingNamespace.IsGlobalNamespace ? type.MetadataName
        : type.ContainingNamespace.ToDisplayString() + "." + type.MetadataName;

    /// <summary>
    /// Replaces each character other than a letter, digit or underscore with '_', one for one, so
    /// the length is kept. char.IsLetterOrDigit also accepts non-ASCII letters.
    /// </summary>
    private static string Identifier(string name) => new([.. name.Select(static c => char.IsLetterOrDigit(c) || c == '_' ? c : '_')]);
}
