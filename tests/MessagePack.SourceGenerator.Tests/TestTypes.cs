using Example;

namespace MessagePack.SourceGenerator.Tests;

// A subclass of a union case: the class-hierarchy formatter matches exact types only.
public sealed class BigCircle : Circle;

// A second surrogate for Temperature that would negate it. TemperatureSurrogate's name sorts
// first ordinally, so it is the one used, though this file is compiled before it.
[MessagePackSurrogate(typeof(Temperature))]
[MessagePackFormatter(typeof(NumberedFactory))]
public sealed class NegatingSurrogate : IMessagePackSurrogate<Temperature>, INumbered
{
    public int N { get; set; }

    public Temperature ToTarget() => new(-this.N);

    public void FromTarget(Temperature target) => this.N = -target.Celsius;
}
