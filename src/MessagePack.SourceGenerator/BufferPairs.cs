namespace MessagePack.SourceGenerator;

/// <summary>
/// The buffer pairs that the runtime serializes with. A caller holding only Type values reaches
/// the generic CreateFormatter through the non-generic one, which needs an arm per pair.
/// </summary>
internal static class BufferPairs
{
    private static readonly (string Write, string Read)[] Pairs =
    [
        ("global::SerializerFoundation.ArrayWriteBuffer", "global::SerializerFoundation.ArrayReadBuffer"),
    ];

    // The direct arms come first: they answer types that must not go through the generic method.
    public static void AppendCreateFormatterDispatch(CodeWriter writer, Action<CodeWriter>? directArms)
    {
        writer.Line("public override object? CreateFormatter(global::System.Type writeBufferType, global::System.Type readBufferType, global::System.Type valueType)");
        using (writer.OpenScope())
        {
            directArms?.Invoke(writer);
            foreach (var (write, read) in Pairs)
            {
                writer.Line($"if (writeBufferType == typeof({write}) && readBufferType == typeof({read})) return CreateFormatter<{write}, {read}>(valueType);");
            }

            writer.Line("return null;");
        }
    }
}
