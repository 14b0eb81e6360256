/*
 * Holds one six-line figure's data; helpers read its bottom-first Lines string and derive its
 * symbol.
 */
namespace ZhouyiPro.Core.Domain;

public sealed record Hexagram(
    int No,
    string Symbol,
    string Name,
    string Reading,
    string UpperTrigramName,
    string LowerTrigramName,
    string UpperElement,
    string LowerElement,
    string Lines,
    string Keyword,
    string Summary,
    string Advice,
    string GuaCiParaphrase,
    string DaxiangSummary,
    string Overview,
    int FortuneScore,
    string FortuneScoreBasis,
    string ReadingNote)
{
    public bool IsYang(int position)
    {
        if (position is < 1 or > 6)
            throw new ArgumentOutOfRangeException(nameof(position), "position は 1〜6 の範囲で指定する。");

        // Position 1 reads Lines[0], so with "100000" only position 1 is yang; any character other
        // than '1' counts as yin.
        return Lines[position - 1] == '1';
    }

    public string LowerLines => Lines[..3];
    public string UpperLines => Lines[3..];
    public bool IsPureTrigram => LowerLines == UpperLines;

    /// <summary>
    /// Offsets from U+4DC0, so number 1 gives U+4DC0 and 64 gives U+4DFF.
    /// </summary>
    public static string SymbolFor(int no) => char.ConvertFromUtf32(0x4DC0 + (no - 1));
};
