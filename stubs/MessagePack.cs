// A stand-in for the runtime library's core, written from the calls that the generated code, the
// example and the tests make: formatter factories, the resolver that chains them, and the
// serializer over the one buffer pair.
using System.Collections.Concurrent;
using MessagePack.Formatters;
using SerializerFoundation;

namespace MessagePack;

public struct SerializeState
{
    public int Depth { get; private set; }

    public void Enter() => this.Depth++;

    public void Exit() => this.Depth--;
}

public struct DeserializeState
{
    public int Depth { get; private set; }

    public void Enter() => this.Depth++;

    public void Exit() => this.Depth--;
}

public sealed class MessagePackSerializationException(string message) : Exception(message);

public interface IMessagePackSurrogate<T>
{
    T ToTarget();

    void FromTarget(T target);
}

public abstract class MessagePackFormatterFactory
{
    // Lets a factory build formatters over the buffers it is given without reflection; by
    // default it is answered by the Type-based overload.
    public virtual object? CreateFormatter<TWriteBuffer, TReadBuffer>(Type type)
        where TWriteBuffer : struct, IWriteBuffer, allows ref struct
        where TReadBuffer : struct, IReadBuffer, allows ref struct
        => this.CreateFormatter(typeof(TWriteBuffer), typeof(TReadBuffer), type);

    public abstract object? CreateFormatter(Type writeBufferType, Type readBufferType, Type valueType);
}

/// <summary>
/// Where each assembly's generated module initializer registers what it serves, so that the
/// default resolver finds generated formatters with no registration by hand.
/// </summary>
public sealed class SourceGeneratedFormatterFactory : MessagePackFormatterFactory
{
    public static readonly SourceGeneratedFormatterFactory Instance = new();

    private readonly ConcurrentDictionary<Type, MessagePackFormatterFactory> factories = new();
    private readonly ConcurrentDictionary<Type, Type> openFormatters = new();

    public void Register<T>(MessagePackFormatterFactory factory) => this.factories[typeof(T)] = factory;

    // An instantiation that some assembly harvested never displaces a type's own registration.
    public void RegisterHarvested<T>(MessagePackFormatterFactory factory) => this.factories.TryAdd(typeof(T), factory);

    public void RegisterOpenGeneric(Type openType, Type openFormatterType) => this.openFormatters[openType] = openFormatterType;

    public override object? CreateFormatter(Type writeBufferType, Type readBufferType, Type valueType)
    {
        if (this.factories.TryGetValue(valueType, out var factory))
        {
            return factory.CreateFormatter(writeBufferType, readBufferType, valueType);
        }

        // An open formatter's parameters are the two buffers, then the type's own arguments.
        return valueType.IsConstructedGenericType && this.openFormatters.TryGetValue(valueType.GetGenericTypeDefinition(), out var open)
            ? Activator.CreateInstance(open.MakeGenericType([writeBufferType, readBufferType, .. valueType.GetGenericArguments()]))
            : null;
    }
}

/// <summary>Asks its factories in order and keeps each formatter it gets.</summary>
public sealed class MessagePackFormatterResolver(params MessagePackFormatterFactory[] factories)
{
    public static readonly MessagePackFormatterResolver Default = new(SourceGeneratedFormatterFactory.Instance, BuiltInFormatterFactory.Instance);

    private readonly Dictionary<(Type, Type, Type), object> formatters = [];

    public IMessagePackFormatter<TWriteBuffer, TReadBuffer, T> GetFormatter<TWriteBuffer, TReadBuffer, T>()
        where TWriteBuffer : struct, IWriteBuffer, allows ref struct
        where TReadBuffer : struct, IReadBuffer, allows ref struct
    {
        var key = (typeof(TWriteBuffer), typeof(TReadBuffer), typeof(T));

        // Initialize asks for its own formatters, so the lock is taken again on this thread.
        lock (this.formatters)
        {
            if (this.formatters.TryGetValue(key, out var cached))
            {
                return (IMessagePackFormatter<TWriteBuffer, TReadBuffer, T>)cached;
            }

            foreach (var factory in factories)
            {
                if (factory.CreateFormatter<TWriteBuffer, TReadBuffer>(typeof(T)) is IMessagePackFormatter<TWriteBuffer, TReadBuffer, T> formatter)
                {
                    formatter.Initialize(this);
                    this.formatters[key] = formatter;
                    return formatter;
                }
            }

            throw new MessagePackSerializationException($"No formatter is registered for '{typeof(T)}'.");
        }
    }
}

public static class MessagePackSerializer
{
    public static byte[] Serialize<T>(T value, MessagePackFormatterResolver? resolver = null)
    {
        var buffer = new ArrayWriteBuffer();
        var state = default(SerializeState);
        (resolver ?? MessagePackFormatterResolver.Default).GetFormatter<ArrayWriteBuffer, ArrayReadBuffer, T>().Serialize(ref buffer, ref state, value);
        return buffer.ToArray();
    }

    public static T Deserialize<T>(byte[] bytes, MessagePackFormatterResolver? resolver = null)
    {
        var buffer = new ArrayReadBuffer(bytes);
        var state = default(DeserializeState);
        T value = default!;
        (resolver ?? MessagePackFormatterResolver.Default).GetFormatter<ArrayWriteBuffer, ArrayReadBuffer, T>().Deserialize(ref buffer, ref state, ref value);
        return value;
    }
}
