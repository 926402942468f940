namespace MessagePack.SourceGenerator;

/// <summary>
/// An object formatter's model. FactoryEmitter has arms for it, but no parser in this code
/// produces one.
/// </summary>
public sealed record ObjectModel(
    string FullTypeName,
    uint TypeHash,
    string OpenTypeOf,
    string OpenFormatterTypeOf,
    string FormatterReference,
    bool EmitNested,
    EquatableArray<HarvestedGenericModel> HarvestedGenerics,
    EquatableArray<HarvestedBuiltInModel> HarvestedBuiltIns);

/// <summary>A type carrying [MessagePackFormatter], and how to construct its formatter.</summary>
public sealed record AttributeFormatterTypeModel(string FullTypeName, uint TypeHash, CustomFormatterModel Custom);

/// <summary>
/// FormatterNew constructs an open generic formatter over the buffer pair; FactoryNew constructs a
/// formatter factory that is asked for the type instead. One of them is set.
/// </summary>
public sealed record CustomFormatterModel(string? FormatterNew, string? FactoryNew);

/// <summary>
/// A [SerializableFactory] class: the declarations that reopen it, outermost first, and the
/// instantiations its roots bring.
/// </summary>
public sealed record SerializableFactoryModel(
    EquatableArray<string> Declarations,
    string FullTypeName,
    EquatableArray<HarvestedGenericModel> HarvestedGenerics,
    EquatableArray<HarvestedBuiltInModel> HarvestedBuiltIns);

/// <summary>A closed instantiation of a runtime collection, with the expression that builds its formatter.</summary>
public sealed record HarvestedBuiltInModel(string ClosedTypeName, uint TypeHash, string FormatterConstruction);

// MemberModel names these; the object emitter that would give them members is not in this code.
public enum DirectKind
{
}

public enum SetterKind
{
}

public sealed record EnumNameNode;
