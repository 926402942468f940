namespace MessagePack.SourceGenerator;

/// <summary>
/// The parts of the object emitter that the union and factory emitters share. Object formatters
/// themselves are not in this code.
/// </summary>
internal static class ObjectEmitter
{
    /// <summary>
    /// Emits the buffer constraints of a generic formatter or helper. On .NET 9 and later the
    /// runtime's formatter interface and the base CreateFormatter let the buffers be ref structs,
    /// so every type and method constructed over them must allow that too.
    /// </summary>
    public static void EmitBufferConstraints(CodeWriter writer, Names names)
    {
        writer.Line("#if NET9_0_OR_GREATER");
        writer.Line($"where TWriteBuffer : struct, {names.WriteBuffer}, allows ref struct");
        writer.Line($"where TReadBuffer : struct, {names.ReadBuffer}, allows ref struct");
        writer.Line("#else");
        writer.Line($"where TWriteBuffer : struct, {names.WriteBuffer}");
        writer.Line($"where TReadBuffer : struct, {names.ReadBuffer}");
        writer.Line("#endif");
    }

    /// <summary>How the buffer interfaces are spelled: in full, or simply under EmitUsings.</summary>
    public sealed class Names(string writeBuffer, string readBuffer)
    {
        public static readonly Names Qualified = new("global::SerializerFoundation.IWriteBuffer", "global::SerializerFoundation.IReadBuffer");

        public static readonly Names Simple = new("IWriteBuffer", "IReadBuffer");

        public string WriteBuffer => writeBuffer;

        public string ReadBuffer => readBuffer;

        // The runtime's simple names resolve through these. Generic formatters need no other
        // namespace, so both kinds get the same usings.
        public static void EmitUsings(CodeWriter writer, bool generic)
        {
            writer.Line("using MessagePack;");
            writer.Line("using MessagePack.Formatters;");
            writer.Line("using SerializerFoundation;");
            writer.Line();
        }
    }
}
