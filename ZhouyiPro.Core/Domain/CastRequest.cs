/*
 * Immutable casting input; seed, manual lines and Ryakuzei values default to null when omitted.
 */
namespace ZhouyiPro.Core.Domain;

public sealed record CastRequest(
    CastMethod Method,
    string Question,
    string Theme,
    long? Seed = null,
    IReadOnlyList<LineValue>? ManualLines = null,
    int? RyakuzeiHexagramNo = null,
    int? RyakuzeiChangingLine = null
);
