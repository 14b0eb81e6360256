/*
 * Holds one line's texts and verdicts, keyed by hexagram number and line position.
 */
namespace ZhouyiPro.Core.Domain;

public sealed record LineText(
    int HexagramNo,
    int LinePosition,
    string Original,
    string Yomikudashi,
    string Gist,
    string Commentary,
    IReadOnlyList<string> Verdicts,
    string Notes)    
{ 
    /// <summary>
    /// Each flag matches only one pair: hexagram 1 or hexagram 2, at position 7.
    /// </summary>
    public bool IsUseNine => HexagramNo == 1 && LinePosition == 7;
    public bool IsUseSix => HexagramNo == 2 && LinePosition == 7;
};
