// A stand-in for the runtime library's formatters, written from the calls that the generated
// code makes: the formatter contract, surrogates, List<T>, and the built-in int and string.
using SerializerFoundation;

namespace MessagePack.Formatters;

public interface IMessagePackFormatter<TWriteBuffer, TReadBuffer, T>
    where TWriteBuffer : struct, IWriteBuffer, allows ref struct
    where TReadBuffer : struct, IReadBuffer, allows ref struct
{
    // Called once, before the first Serialize or Deserialize, to fetch the formatters it uses.
    void Initialize(MessagePackFormatterResolver resolver);

    void Serialize(ref TWriteBuffer buffer, ref SerializeState state, T value);

    void Deserialize(ref TReadBuffer buffer, ref DeserializeState state, ref T value);
}

/// <summary>Writes a value as its surrogate, with the resolver's formatter for the surrogate.</summary>
public sealed class SurrogateFormatter<TWriteBuffer, TReadBuffer, T, TSurrogate> : IMessagePackFormatter<TWriteBuffer, TReadBuffer, T>
    where TWriteBuffer : struct, IWriteBuffer, allows ref struct
    where TReadBuffer : struct, IReadBuffer, allows ref struct
    where TSurrogate : IMessagePackSurrogate<T>, new()
{
    private IMessagePackFormatter<TWriteBuffer, TReadBuffer, TSurrogate?> surrogateFormatter = null!;

    public void Initialize(MessagePackFormatterResolver resolver) =>
        this.surrogateFormatter = resolver.GetFormatter<TWriteBuffer, TReadBuffer, TSurrogate?>();

    public void Serialize(ref TWriteBuffer buffer, ref SerializeState state, T value)
    {
        if (value is null)
        {
            buffer.WriteNil();
            return;
        }

        var surrogate = new TSurrogate();
        surrogate.FromTarget(value);
        this.surrogateFormatter.Serialize(ref buffer, ref state, surrogate);
    }

    // Nil stands for a null value, as Serialize writes it, whatever the surrogate's formatter reads.
    public void Deserialize(ref TReadBuffer buffer, ref DeserializeState state, ref T value)
    {
        if (buffer.TryReadNil())
        {
            value = default!;
            return;
        }

        TSurrogate? surrogate = default;
        this.surrogateFormatter.Deserialize(ref buffer, ref state, ref surrogate);
        value = surrogate is null ? default! : surrogate.ToTarget();
    }
}

public sealed class ListFormatter<TWriteBuffer, TReadBuffer, T> : IMessagePackFormatter<TWriteBuffer, TReadBuffer, List<T>?>
    where TWriteBuffer : struct, IWriteBuffer, allows ref struct
    where TReadBuffer : struct, IReadBuffer, allows ref struct
{
    private IMessagePackFormatter<TWriteBuffer, TReadBuffer, T> elementFormatter = null!;

    public void Initialize(MessagePackFormatterResolver resolver) =>
        this.elementFormatter = resolver.GetFormatter<TWriteBuffer, TReadBuffer, T>();

    public void Serialize(ref TWriteBuffer buffer, ref SerializeState state, List<T>? value)
    {
        if (value is null)
        {
            buffer.WriteNil();
            return;
        }

        buffer.WriteArrayHeader(value.Count);
        foreach (var item in value)
        {
            this.elementFormatter.Serialize(ref buffer, ref state, item);
        }
    }

    public void Deserialize(ref TReadBuffer buffer, ref DeserializeState state, ref List<T>? value)
    {
        if (buffer.TryReadNil())
        {
            value = null;
            return;
        }

        int count = buffer.ReadArrayHeader(ref state);
        value = new List<T>(count);
        for (int i = 0; i < count; i++)
        {
            T item = default!;
            this.elementFormatter.Deserialize(ref buffer, ref state, ref item);
            value.Add(item);
        }
    }
}

public sealed class Int32Formatter<TWriteBuffer, TReadBuffer> : IMessagePackFormatter<TWriteBuffer, TReadBuffer, int>
    where TWriteBuffer : struct, IWriteBuffer, allows ref struct
    where TReadBuffer : struct, IReadBuffer, allows ref struct
{
    public void Initialize(MessagePackFormatterResolver resolver)
    {
    }

    public void Serialize(ref TWriteBuffer buffer, ref SerializeState state, int value) => buffer.WriteInt32(value);

    public void Deserialize(ref TReadBuffer buffer, ref DeserializeState state, ref int value) => value = buffer.ReadInt32();
}

public sealed class StringFormatter<TWriteBuffer, TReadBuffer> : IMessagePackFormatter<TWriteBuffer, TReadBuffer, string?>
    where TWriteBuffer : struct, IWriteBuffer, allows ref struct
    where TReadBuffer : struct, IReadBuffer, allows ref struct
{
    public void Initialize(MessagePackFormatterResolver resolver)
    {
    }

    public void Serialize(ref TWriteBuffer buffer, ref SerializeState state, string? value)
    {
        if (value is null)
        {
            buffer.WriteNil();
        }
        else
        {
            buffer.WriteString(value);
        }
    }

    public void Deserialize(ref TReadBuffer buffer, ref DeserializeState state, ref string? value) =>
        value = buffer.TryReadNil() ? null : buffer.ReadString();
}

/// <summary>Serves the built-in formatters, after the generated ones in the default resolver.</summary>
internal sealed class BuiltInFormatterFactory : MessagePackFormatterFactory
{
    public static readonly BuiltInFormatterFactory Instance = new();

    private static readonly Dictionary<Type, Type> OpenFormatters = new()
    {
        [typeof(int)] = typeof(Int32Formatter<,>),
        [typeof(string)] = typeof(StringFormatter<,>),
    };

    public override object? CreateFormatter(Type writeBufferType, Type readBufferType, Type valueType) =>
        OpenFormatters.TryGetValue(valueType, out var open) ? Activator.CreateInstance(open.MakeGenericType(writeBufferType, readBufferType)) : null;
}
