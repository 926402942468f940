using System;

namespace MessagePack;

/// <summary>Declares, on a union's root, one case: the tag it is written under and its type.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true)]
public sealed class UnionTagAttribute(int tag, Type caseType) : Attribute
{
    public int Tag { get; } = tag;

    public Type CaseType { get; } = caseType;
}
