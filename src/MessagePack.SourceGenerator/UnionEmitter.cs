/*
 * Generates the source of a formatter class for a union type. The class has one formatter field
 * per case, and `Initialize` resolves each of them. `Serialize` writes a two-element array of
 * [tag, case body], and `Deserialize` reads the array back and switches on the tag. Serialize
 * picks one of three ways to find the case: `TryGetValue` for non-boxing unions, type patterns on
 * the held value for pattern unions, or exact runtime-type equality otherwise. Nil becomes null or
 * `default` in both directions.
 */
using System.Globalization;

namespace MessagePack.SourceGenerator;

internal static class UnionEmitter
{
private static string Tag(UnionCaseModel unionCase) => unionCase.Tag.ToString(CultureInfo.InvariantCulture);

public static string EmitFormatter(UnionModel model)
{
var writer = CodeWriter.Rent();
// Class roots are made nullable because nil deserializes to null, while struct roots keep their
// type and use `default`.
string valueType = model.IsStructRoot ? model.FullTypeName : model.FullTypeName + "?";

// Generic non-pattern unions route case casts and root assignments through `object`, and the
// assignment is checked at runtime.
bool castsThroughObject = !model.IsPatternUnion && model.TypeParameterList.Length > 0;
writer.FileHeader();
writer.Line();
using (writer.Block("namespace MessagePack.Generated"))
{
ObjectEmitter.Names.EmitUsings(writer, false);

string typeArguments = model.TypeParameterList.Length == 0
? "TWriteBuffer, TReadBuffer"
: "TWriteBuffer, TReadBuffer, " + model.TypeParameterList;
writer.Line($"internal sealed class {model.FormatterName}<{typeArguments}> : IMessagePackFormatter<TWriteBuffer, TReadBuffer, {valueType}>");
writer.Indent();
ObjectEmitter.EmitBufferConstraints(writer, ObjectEmitter.Names.Simple);
foreach (var constraint in model.WhereClauses)
{
writer.Line(constraint);
}

writer.Unindent();
using (writer.OpenScope())
{
foreach (var unionCase in model.Cases)
{
writer.Line($"IMessagePackFormatter<TWriteBuffer, TReadBuffer, {CaseValueType(unionCase)}> {unionCase.FieldName} = null!;");
}

writer.Line();
writer.Line("public void Initialize(MessagePackFormatterResolver resolver)");
using (writer.OpenScope())
{
foreach (var unionCase in model.Cases)
{
writer.Line($"{unionCase.FieldName} = resolver.GetFormatter<TWriteBuffer, TReadBuffer, {CaseValueType(unionCase)}>();");
}
}

// When the model has a provider interface, `value` is cast to that interface before its
// `TryGetValue` or `Value` members are used.
string value = model.ProviderInterface == null ? "value" : $"(({model.ProviderInterface})value)";
writer.Line();
writer.Line($"public void Serialize(ref TWriteBuffer buffer, ref SerializeState state, {valueType} value)");

using (writer.OpenScope())
{
if (!model.IsStructRoot)
{
using (writer.Block("if (value is null)"))
{
writer.Line("buffer.WriteNil();");
writer.Line("return;");
}
}

if (model.UseNonBoxing)
{
writer.Line("state.Enter();");
int index = 0;
bool first = true;
foreach (var unionCase in model.Cases)
{
string conditionKeyword = first ? "if" : "else if";
first = false;
// Cases are tried in model order and the first match wins. Each out variable gets an indexed name
// because an out variable declared in an `if` condition stays in scope for the rest of the
// enclosing block.
using (writer.Block($"{conditionKeyword} ({value}.TryGetValue(out {unionCase.TypeName} case{index}))"))
{
writer.Line("buffer.WriteArrayHeader(2);");
writer.Line($"buffer.WriteInt32({Tag(unionCase)});");
writer.Line($"{unionCase.FieldName}.Serialize(ref buffer, ref state, case{index});");
}

index++;
}

// This branch is reached only when no case matched. A null held value is then written as nil
// rather than thrown on.
using (writer.Block($"else if ({value}.Value is null)"))
{
writer.Line("buffer.WriteNil();");
}

using (writer.Block("else"))
{
writer.Line($"throw new MessagePackSerializationException($\"Runtime type '{{{value}.Value!.GetType()}}' is not a [UnionTag] case of '{model.FullTypeName}'.\");");
}

writer.Line("state.Exit();");
}
else
{
string target = model.IsPatternUnion ? "heldValue" : "value";
if (model.IsPatternUnion)
{
writer.Line($"var heldValue = {value}.Value;");
using (writer.Block("if (heldValue is null)"))
{
writer.Line("buffer.WriteNil();");
writer.Line("return;");
}
}

writer.Line("state.Enter();");
if (model.IsPatternUnion)
{
int index = 0;
bool first = true;
foreach (var unionCase in model.Cases)
{
string conditionKeyword = first ? "if" : "else if";
first = false;
// A type pattern cannot use nullable syntax, so value-type cases drop a trailing `?`; for example,
// `int?` is tested as `int`.
string isType = unionCase.IsValueType && unionCase.TypeName.EndsWith("?", System.StringComparison.Ordinal)
? unionCase.TypeName.Substring(0, unionCase.TypeName.Length - 1)
: unionCase.TypeName;
using (writer.Block($"{conditionKeyword} ({target} is {isType} case{index})"))
{
writer.Line("buffer.WriteArrayHeader(2);");
writer.Line($"buffer.WriteInt32({Tag(unionCase)});");
writer.Line($"{unionCase.FieldName}.Serialize(ref buffer, ref state, case{index});");
}

index++;
}

using (writer.Block("else"))
{
writer.Line($"throw new MessagePackSerializationException($\"Runtime type '{{{target}.GetType()}}' is not a [UnionTag] case of '{model.FullTypeName}'.\");");
}
}
else
{
writer.Line($"var runtimeType = {target}.GetType();");
bool first = true;
foreach (var unionCase in model.Cases)
{
string conditionKeyword = first ? "if" : "else if";
first = false;
// Exact type equality means an instance of a subclass of a case type matches no case and reaches
// the throw.
using (writer.Block($"{conditionKeyword} (runtimeType == typeof({unionCase.TypeName}))"))
{
writer.Line("buffer.WriteArrayHeader(2);");
writer.Line($"buffer.WriteInt32({Tag(unionCase)});");
writer.Line(castsThroughObject
? $"{unionCase.FieldName}.Serialize(ref buffer, ref state, ({unionCase.TypeName})(object){target});"
: $"{unionCase.FieldName}.Serialize(ref buffer, ref state, ({unionCase.TypeName}){target});");
}
}

using (writer.Block("else"))
{
writer.Line($"throw new MessagePackSerializationException($\"Runtime type '{{runtimeType}}' is not a [UnionTag] case of '{model.FullTypeName}'.\");");
}
}

writer.Line("state.Exit();");
}
}

string defaultReturn = model.IsStructRoot ? "default" : "null";
writer.Line();
writer.Line($"public void Deserialize(ref TReadBuffer buffer, ref DeserializeState state, ref {valueType} value)");
using (writer.OpenScope())
{
using (writer.Block("if (buffer.TryReadNil())"))
{
writer.Line($"value = {defaultReturn};");
writer.Line("return;");
}

writer.Line("state.Enter();");
// Union data must be exactly [tag, body]. Any other array length is rejected before the tag is
// read.
using (writer.Block("if (buffer.ReadArrayHeader(ref state) != 2)"))
{
writer.Line("throw new MessagePackSerializationException(\"Invalid Union data was detected.\");");
}

using (writer.Block("switch (buffer.ReadInt32())"))
{
foreach (var unionCase in model.Cases)
{
writer.Line($"case {Tag(unionCase)}:");
using (writer.OpenScope())
{
if (model.IsPatternUnion)
{
// For pattern unions the case body is deserialized on its own and then wrapped, either with the
// union's constructor or with the provider's static `Create`.
writer.Line($"{CaseValueType(unionCase)} v = default!;");
writer.Line($"{unionCase.FieldName}.Deserialize(ref buffer, ref state, ref v);");
writer.Line(model.ProviderInterface == null
? $"value = new {model.FullTypeName}(v!);"
: $"value = {model.ProviderInterface}.Create(v!);");
}
else
{
// The existing value is passed as the deserialization target only if it already holds this case.
// Reference cases also require an exact runtime type, so a subclass instance is not reused.
writer.Line(unionCase.IsValueType
? $"var v = value is {unionCase.TypeName} existing ? existing : default;"
: $"var v = value is {unionCase.TypeName} existing && existing.GetType() == typeof({unionCase.TypeName}) ? existing : null;");
writer.Line($"{unionCase.FieldName}.Deserialize(ref buffer, ref state, ref v);");
if (castsThroughObject)
{
if (!unionCase.IsValueType)
{
// A null reference case body yields a null root and exits the `switch` before the assignability
// check.
using (writer.Block("if (v is null)"))
{
writer.Line("value = null;");
writer.Line("break;");
}
}

// A case declared on a generic union may not be assignable to a particular instantiation, so
// assignability is tested at runtime and a mismatch throws.
using (writer.Block($"if ((object)v is {model.FullTypeName} assignable)"))
{
writer.Line("value = assignable;");
}

using (writer.Block("else"))
{
writer.Line($"throw new MessagePackSerializationException($\"The payload holds the union case '{{typeof({unionCase.TypeName}).FullName}}', which is declared on '{{typeof({model.FullTypeName}).FullName}}' but is not assignable to it.\");");
}
}
else
{
writer.Line("value = v;");
}
}

writer.Line("break;");
}
}

writer.Line("default:");
writer.Indent();
// The array header and tag are already consumed, so skipping the body leaves the buffer positioned
// after the union.
writer.Line("buffer.Skip(); // version tolerance: unknown case tag");
writer.Line($"value = {defaultReturn};");
writer.Line("break;");
writer.Unindent();
}

writer.Line("state.Exit();");
}
}
}

return writer.ToStringAndReturn();
}

/// <summary>
/// Reference case types are annotated nullable because their formatters may produce null.
/// </summary>
private static string CaseValueType(UnionCaseModel unionCase) =>
unionCase.IsValueType ? unionCase.TypeName : unionCase.TypeName + "?";
}
