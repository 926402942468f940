using System.Collections;

namespace MessagePack.SourceGenerator;

/// <summary>
/// An array that compares by its elements in order, so that the records holding one keep value
/// equality and the incremental pipeline can tell an unchanged model from a changed one.
/// </summary>
public readonly struct EquatableArray<T> : IEquatable<EquatableArray<T>>, IEnumerable<T>
{
    private readonly T[]? array;

    public EquatableArray(T[] array) => this.array = array;

    // A default instance holds no array and reads as empty.
    public T[] AsArray() => this.array ?? [];

    public bool Equals(EquatableArray<T> other) => this.AsArray().SequenceEqual(other.AsArray());

    public override bool Equals(object? obj) => obj is EquatableArray<T> other && this.Equals(other);

    public override int GetHashCode() =>
        this.AsArray().Aggregate(17, static (hash, item) => (hash * 31) + (item is null ? 0 : EqualityComparer<T>.Default.GetHashCode(item)));

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)this.AsArray()).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
}
