/*
 * Builds readings through a real engine: Manual casts from a digit string and Seeded casts from a
 * seed, and both then derive the full reading with fixed question text.
 */
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Core.Services;

namespace ZhouyiPro.Tests;

/// <summary>Readings made through the real engine, shared by the tests.</summary>
internal static class TestReadings
{
    public static readonly ZhouyiEngine Engine = new();

    /// <summary>
    /// Each character becomes a line value by subtracting '0'. Lines run from the bottom up, so
    /// "777868" gives a lower 乾 and upper 坤 (地天泰) with the fifth line, 6, changing.
    /// </summary>
    public static HexagramReading Manual(string values, string name = "サンプル 花子", string theme = "仕事・転職", ChangingLineRuleSet ruleSet = ChangingLineRuleSet.ZhuXi)
    {
        var cast = Engine.Cast(new CastRequest(CastMethod.Manual, "転職を考えています。", theme,
            ManualLines: values.Select(c => (LineValue)(c - '0')).ToArray()));
        return Engine.Derive(new ReadingSubject(name, "転職を考えています。", theme), cast, ruleSet);
    }

    /// <summary>
    /// The seed is passed as the request's fourth argument, and derivation always uses the ZhuXi
    /// rules.
    /// </summary>
    public static HexagramReading Seeded(long seed, string name = "サンプル 花子", string theme = "仕事・転職", CastMethod method = CastMethod.Coin)
    {
        var cast = Engine.Cast(new CastRequest(method, "転職を考えています。", theme, seed));
        return Engine.Derive(new ReadingSubject(name, "転職を考えています。", theme), cast, ChangingLineRuleSet.ZhuXi);
    }

    public static string TempDir() => Directory.CreateTempSubdirectory("zhouyi-test-").FullName;
}
