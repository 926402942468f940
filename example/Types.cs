// The example's types, one for each job of the generator. The tests compile this file too, so the
// generator runs over it there exactly as here.
using MessagePack;
using MessagePack.Formatters;
using SerializerFoundation;

namespace Example;

// A class hierarchy: a value is written as the case that its runtime type is exactly.
[UnionTag(0, typeof(Circle))]
[UnionTag(1, typeof(Square))]
public abstract class Shape;

[MessagePackFormatter(typeof(CircleFormatter<,>))]
public class Circle : Shape, INumbered
{
    public int N { get; set; }
}

[MessagePackFormatter(typeof(NumberedFactory))]
public sealed class Square : Shape, INumbered
{
    public int N { get; set; }
}

// A non-boxing pattern union on a struct: TryGetValue reads each case.
[UnionTag(0, typeof(int))]
[UnionTag(1, typeof(string))]
public readonly struct IntOrString
{
    public IntOrString(int value) => this.Value = value;

    public IntOrString(string value) => this.Value = value;

    public object? Value { get; }

    public bool TryGetValue(out int value)
    {
        value = this.Value is int number ? number : 0;
        return this.Value is int;
    }

    public bool TryGetValue(out string value)
    {
        value = this.Value as string ?? "";
        return this.Value is string;
    }
}

// A generic root: its formatter is open over T, and Ok is a case of Result<int> only.
[UnionTag(0, typeof(Ok))]
public abstract class Result<T>;

[MessagePackFormatter(typeof(NumberedFactory))]
public sealed class Ok : Result<int>, INumbered
{
    public int N { get; set; }
}

// A pattern union reached through its provider; both cases are harvested instantiations.
[UnionTag(0, typeof(Result<int>))]
[UnionTag(1, typeof(List<int>))]
public sealed class Box(object value) : IBox
{
    object? IBox.Value => value;
}

public interface IBox
{
    object? Value { get; }

    static Box Create(Result<int> value) => new(value);

    static Box Create(List<int> value) => new(value);
}

// A type with no formatter of its own, written as its surrogate.
public sealed record Temperature(int Celsius);

[MessagePackSurrogate(typeof(Temperature))]
[MessagePackFormatter(typeof(NumberedFactory))]
public sealed class TemperatureSurrogate : IMessagePackSurrogate<Temperature>, INumbered
{
    public int N { get; set; }

    public Temperature ToTarget() => new(this.N);

    public void FromTarget(Temperature target) => this.N = target.Celsius;
}

// Completed by the generator as a formatter factory for its roots.
[SerializableFactory(typeof(Result<int>), typeof(List<int>))]
public partial class RootsFactory;

public interface INumbered
{
    int N { get; set; }
}

// Writes an INumbered as its number.
public class NumberedFormatter<TWriteBuffer, TReadBuffer, T> : IMessagePackFormatter<TWriteBuffer, TReadBuffer, T?>
    where TWriteBuffer : struct, IWriteBuffer, allows ref struct
    where TReadBuffer : struct, IReadBuffer, allows ref struct
    where T : class, INumbered, new()
{
    public void Initialize(MessagePackFormatterResolver resolver)
    {
    }

    public void Serialize(ref TWriteBuffer buffer, ref SerializeState state, T? value)
    {
        if (value is null)
        {
            buffer.WriteNil();
        }
        else
        {
            buffer.WriteInt32(value.N);
        }
    }

    public void Deserialize(ref TReadBuffer buffer, ref DeserializeState state, ref T? value) =>
        value = buffer.TryReadNil() ? null : new T { N = buffer.ReadInt32() };
}

public sealed class CircleFormatter<TWriteBuffer, TReadBuffer> : NumberedFormatter<TWriteBuffer, TReadBuffer, Circle>
    where TWriteBuffer : struct, IWriteBuffer, allows ref struct
    where TReadBuffer : struct, IReadBuffer, allows ref struct;

// A factory-backed formatter: one factory serves every INumbered type it is named on.
public sealed class NumberedFactory : MessagePackFormatterFactory
{
    public override object? CreateFormatter(Type writeBufferType, Type readBufferType, Type valueType) =>
        typeof(INumbered).IsAssignableFrom(valueType)
            ? Activator.CreateInstance(typeof(NumberedFormatter<,,>).MakeGenericType(writeBufferType, readBufferType, valueType))
            : null;
}
