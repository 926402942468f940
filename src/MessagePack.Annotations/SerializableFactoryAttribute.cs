using System;

namespace MessagePack;

/// <summary>Completes a partial class as a formatter factory serving the given root types.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class SerializableFactoryAttribute(params Type[] roots) : Attribute
{
    public Type[] Roots { get; } = roots;
}
