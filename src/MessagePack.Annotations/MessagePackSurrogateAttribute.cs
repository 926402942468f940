using System;

namespace MessagePack;

/// <summary>Marks the type it is on as the surrogate that the target type is written as.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
public sealed class MessagePackSurrogateAttribute(Type targetType) : Attribute
{
    public Type TargetType { get; } = targetType;
}
