/*
 * Round-trips sample values through MessagePackSerializer and prints each encoding in hex beside
 * the value read back, then asks RootsFactory directly for a List<int> formatter.
 */
using Example;
using MessagePack;
using SerializerFoundation;

// Every value goes through the default resolver, which the generated module initializer fed.
Show<Shape>(new Circle { N = 3 }, s => $"Circle {((Circle)s!).N}");
// Show<Shape> pins T to the root type, so the root's formatter handles the value; with inference T
// would be Square.
Show<Shape>(new Square { N = 4 }, s => $"Square {((Square)s!).N}");
Show(new IntOrString(42), v => $"IntOrString {v.Value}");
Show(new IntOrString("hi"), v => $"IntOrString \"{v.Value}\"");
Show(new Box(new Ok { N = 7 }), b => $"Box of Ok {((Ok)((IBox)b!).Value!).N}");
Show(new Box(new List<int> { 1, 2 }), b => $"Box of List [{string.Join(", ", (List<int>)((IBox)b!).Value!)}]");
Show(new Temperature(21), t => $"{t}");

// The serializable factory answers its roots itself.
var listFormatter = RootsFactory.Instance.CreateFormatter(typeof(ArrayWriteBuffer), typeof(ArrayReadBuffer), typeof(List<int>));
Console.WriteLine($"RootsFactory serves List<int> with {listFormatter?.GetType().Name}");

static void Show<T>(T value, Func<T, string> describe)
{
    var bytes = MessagePackSerializer.Serialize(value);
    // describe gets the deserialized copy, never the original, so each line shows what survived
    // the round trip.
    Console.WriteLine($"{Convert.ToHexString(bytes),-16} -> {describe(MessagePackSerializer.Deserialize<T>(bytes))}");
}
