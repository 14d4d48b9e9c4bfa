using System.Collections;

namespace SeldeVel.Client.Services;

/// <summary>A single value sent where a request takes a list of them (one recipient of a grant).</summary>
public sealed record PatchValue<T>(T Value) : IReadOnlyList<T>
{
    public int Count => 1;

    public T this[int index] => index == 0 ? Value : throw new ArgumentOutOfRangeException(nameof(index));

    public IEnumerator<T> GetEnumerator()
    {
        yield return Value;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
