// A stand-in for the runtime library's buffers, written from the calls that the generated code
// makes: the one buffer pair, reading and writing msgpack (nil, arrays, ints and strings).
using System.Text;
using MessagePack;

namespace SerializerFoundation;

public interface IWriteBuffer
{
    void WriteNil();

    void WriteArrayHeader(int count);

    void WriteInt32(int value);

    void WriteString(string value);
}

public interface IReadBuffer
{
    bool TryReadNil();

    int ReadArrayHeader(ref DeserializeState state);

    int ReadInt32();

    string ReadString();

    void Skip();
}

public struct ArrayWriteBuffer() : IWriteBuffer
{
    private readonly List<byte> bytes = [];

    public readonly byte[] ToArray() => [.. this.bytes];

    public readonly void WriteNil() => this.bytes.Add(0xc0);

    public readonly void WriteArrayHeader(int count)
    {
        if (count <= 15)
        {
            this.bytes.Add((byte)(0x90 | count));
        }
        else
        {
            this.Write(count <= ushort.MaxValue ? (byte)0xdc : (byte)0xdd, count, count <= ushort.MaxValue ? 2 : 4);
        }
    }

    // The shortest form: a fixint, else int8, int16 or int32.
    public readonly void WriteInt32(int value)
    {
        if (value is >= -32 and <= 127)
        {
            this.bytes.Add((byte)value);
        }
        else if (value is >= sbyte.MinValue and <= sbyte.MaxValue)
        {
            this.Write(0xd0, value, 1);
        }
        else if (value is >= short.MinValue and <= short.MaxValue)
        {
            this.Write(0xd1, value, 2);
        }
        else
        {
            this.Write(0xd2, value, 4);
        }
    }

    public readonly void WriteString(string value)
    {
        var utf8 = Encoding.UTF8.GetBytes(value);
        if (utf8.Length <= 31)
        {
            this.bytes.Add((byte)(0xa0 | utf8.Length));
        }
        else if (utf8.Length <= byte.MaxValue)
        {
            this.Write(0xd9, utf8.Length, 1);
        }
        else
        {
            this.Write(utf8.Length <= ushort.MaxValue ? (byte)0xda : (byte)0xdb, utf8.Length, utf8.Length <= ushort.MaxValue ? 2 : 4);
        }

        this.bytes.AddRange(utf8);
    }

    // A format byte, then the value's low bytes big-endian.
    private readonly void Write(byte code, int value, int size)
    {
        this.bytes.Add(code);
        for (int shift = (size - 1) * 8; shift >= 0; shift -= 8)
        {
            this.bytes.Add((byte)(value >> shift));
        }
    }
}

public struct ArrayReadBuffer(byte[] bytes) : IReadBuffer
{
    private int position;

    public bool TryReadNil()
    {
        if (bytes[this.position] != 0xc0)
        {
            return false;
        }

        this.position++;
        return true;
    }

    public int ReadArrayHeader(ref DeserializeState state)
    {
        byte code = bytes[this.position++];
        return code switch
        {
            >= 0x90 and <= 0x9f => code & 0x0f,
            0xdc => (int)this.ReadBigEndian(2),
            0xdd => checked((int)this.ReadBigEndian(4)),
            _ => throw Unexpected(code, "an array"),
        };
    }

    /// <summary>
    /// This stub reads the integer forms up to 32 bits but not msgpack's int 64 and uint 64 forms
    /// (0xd3, 0xcf), so those throw here even for small values.
    /// </summary>
    public int ReadInt32()
    {
        byte code = bytes[this.position++];
        return code switch
        {
            <= 0x7f => code,
            >= 0xe0 => (sbyte)code,
            0xcc => (int)this.ReadBigEndian(1),
            0xcd => (int)this.ReadBigEndian(2),
            0xce => checked((int)this.ReadBigEndian(4)),
            0xd0 => (sbyte)this.ReadBigEndian(1),
            0xd1 => (short)this.ReadBigEndian(2),
            0xd2 => (int)this.ReadBigEndian(4),
            _ => throw Unexpected(code, "an int"),
        };
    }

    public string ReadString()
    {
        byte code = bytes[this.position++];
        int length = code switch
        {
            >= 0xa0 and <= 0xbf => code & 0x1f,
            0xd9 => (int)this.ReadBigEndian(1),
            0xda => (int)this.ReadBigEndian(2),
            0xdb => checked((int)this.ReadBigEndian(4)),
            _ => throw Unexpected(code, "a string"),
        };
        var text = Encoding.UTF8.GetString(bytes, this.position, length);
        this.position += length;
        return text;
    }

    // Skips one whole value; an array's elements are skipped with it.
    public void Skip()
    {
        // In this stub, any code other than nil, array or string falls through to ReadInt32. A
        // map, boolean, float or binary value therefore throws instead of being skipped, although
        // msgpack defines all of them.
        byte code = bytes[this.position];
        if (code == 0xc0)
        {
            this.position++;
        }
        else if (code is (>= 0x90 and <= 0x9f) or 0xdc or 0xdd)
        {
            var state = default(DeserializeState);
            for (int count = this.ReadArrayHeader(ref state); count > 0; count--)
            {
                this.Skip();
            }
        }
        else if (code is (>= 0xa0 and <= 0xbf) or (>= 0xd9 and <= 0xdb))
        {
            this.ReadString();
        }
        else
        {
            this.ReadInt32();
        }
    }

    private static MessagePackSerializationException Unexpected(byte code, string expected) =>
        new($"Expected {expected} but read the msgpack code 0x{code:x2}.");

    private uint ReadBigEndian(int size)
    {
        uint value = 0;
        for (int i = 0; i < size; i++)
        {
            value = (value << 8) | bytes[this.position++];
        }

        return value;
    }
}
