/*
 * Holds a finished cast; the derived properties recompute from Lines on every access.
 */
namespace ZhouyiPro.Core.Domain;

public sealed record CastResult(
    CastMethod Method,
    IReadOnlyList<LineValue> Lines,
    long? Seed,
    DateTimeOffset Timestamp,
    string Question,
    string Theme
)
{
    /// <summary>
    /// Index p-1 maps position 1 to Lines[0]; Lines needs at least six entries.
    /// </summary>
    public IReadOnlyList<int> ChangingLinePositions =>
        Enumerable.Range(1, 6)
            .Where(p => ZhouyiCodes.IsChanging(Lines[p - 1]))
            .ToArray();

    /// <summary>
    /// A seeded cast can be reproduced from its seed; a manual entry carries none.
    /// </summary>
    public bool IsDigital => Seed.HasValue;

    public string PrimaryLinesKey =>
        new(Lines.Select(l => ZhouyiCodes.ToLineChar(l)).ToArray());

    public string TransformedLinesKey =>
        new(Lines.Select(l => ZhouyiCodes.ToTransformedLineChar(l)).ToArray());
}
