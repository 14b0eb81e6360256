/*
 * Holds records for monthly hexagram rows, trigram definitions and two-person compatibility
 * results. Trigram keeps its lines as a three-character '1'/'0' string, which IsYang reads by
 * 1-based position. The compatibility result gathers both people's readings, their pair relations,
 * an overall score and per-theme scores.
 */
namespace ZhouyiPro.Core.Domain;

public sealed record MonthlyHexagram(
    int SequenceIndex,
    int HexagramNo,
    string HexagramName,
    string Lines,
    string SolarTerm,
    string EarthlyBranch,
    string LunarMonthLabel,
    int YangLineCount);

/// <summary>
/// 八卦の定義。
/// </summary>
public sealed record Trigram(
    string Name,
    string Reading,
    string Element,
    string Lines3,
    int BinaryValue,
    string Notes,
    string Nature = "")
{
    /// <summary>
    /// Position 1 maps to index 0 of Lines3, so with "100" IsYang(1) is true and IsYang(2) is
    /// false. Positions outside 1–3 throw before indexing.
    /// </summary>
    public bool IsYang(int position)
    {
        if (position < 1 || position > 3)
        {
            throw new ArgumentOutOfRangeException(nameof(position), "position は 1〜3 の範囲で指定する。");
        }

        return Lines3[position - 1] == '1';
    }
}

public sealed record ZhouyiCompatibilityTheme(
    string Theme,
    int Score,
    string Grade,
    string Comment);

public sealed record ZhouyiCompatibilityResult(
    string NameA,
    string NameB,
    HexagramReading ReadingA,
    HexagramReading ReadingB,
    string ElementRelation,
    bool IsOppositeHexagramPair,
    bool IsInvertedHexagramPair,
    int OverallScore,
    string Headline,
    IReadOnlyList<ZhouyiCompatibilityTheme> Themes,
    IReadOnlyList<string> Notes);
