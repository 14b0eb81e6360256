/*
 * Immutable record of one line's computed attributes, including its counterpart position and
 * neighbouring positions.
 */
namespace ZhouyiPro.Core.Domain;

public sealed record LinePosition(
    int Position,
    bool IsYang,
    bool IsProperPosition,
    bool IsCentral,
    int CorrespondingPosition,
    bool IsCorresponding,
    IReadOnlyList<int> AdjacentPositions,
    IReadOnlyList<int> SupportiveAdjacentPositions);
