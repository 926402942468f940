using System;

namespace MessagePack;

/// <summary>
/// Serializes the type with the given formatter: an open generic over the buffer pair, or a
/// formatter factory with a public parameterless constructor.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface | AttributeTargets.Enum)]
public sealed class MessagePackFormatterAttribute(Type formatterType) : Attribute
{
    public Type FormatterType { get; } = formatterType;
}
