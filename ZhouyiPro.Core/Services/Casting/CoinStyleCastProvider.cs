using System;
using System.Collections.Generic;
using System.Linq;
using ZhouyiPro.Core.Domain;

namespace ZhouyiPro.Core.Services.Casting;

/// <summary>
/// 三枚銅貨法（Coin）・本筮法（Honzei）・中筮法（Chuzei）の立筮法プロバイダ。
///
/// <para>
/// 六爻それぞれを、立筮法ごとの確率表（<see cref="CoinWeights"/>・
/// <see cref="HonzeiWeights"/>・<see cref="ChuzeiWeights"/>）から
/// seed付きの決定論的乱数で重み付き抽出する。seed未指定時は新たに採番する。
/// </para>
/// </summary>
public sealed class CoinStyleCastProvider : ICastProvider
{
    public bool CanHandle(CastMethod method)
        => method is CastMethod.Coin or CastMethod.Honzei or CastMethod.Chuzei;

    public CastResult Cast(CastRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!CanHandle(request.Method))
            throw new NotSupportedException(
                $"{request.Method} はこのプロバイダでは処理できません（Coin/Honzei/Chuzei専用）。");

        var weights = WeightsFor(request.Method);
        // Random.Shared.NextInt64 returns a non-negative value, so generated seeds are never
        // negative; supplied seeds may be.
        var seed = request.Seed ?? System.Random.Shared.NextInt64();
        var rng = new SplitMix64(seed);

        var lines = new LineValue[6];
        for (var i = 0; i < 6; i++)
            lines[i] = DrawWeighted(rng, weights);

        return new CastResult(
            request.Method, lines, seed, DateTimeOffset.Now,
            request.Question, request.Theme);
    }

    /// <summary>立筮法ごとの爻値確率表（weight=整数の比率）。</summary>
    /// <remarks>
    /// 三枚銅貨法は老陰:少陽:少陰:老陽 = 1:3:3:1。
    /// 本筮法は 1:5:7:3。
    /// 中筮法は<see cref="CoinWeights"/>と同一の比率を共有する。
    /// </remarks>
    public static readonly IReadOnlyList<(LineValue Value, int Weight)> CoinWeights =
        new[]
        {
            (LineValue.OldYin,   1),   // 老陰
            (LineValue.YoungYang, 3),  // 少陽
            (LineValue.YoungYin,  3),  // 少陰
            (LineValue.OldYang,   1),  // 老陽
        };

    /// <summary>
    /// The total weight is 16: OldYin 1/16, YoungYang 5/16, YoungYin 7/16, OldYang 3/16.
    /// </summary>
    public static readonly IReadOnlyList<(LineValue Value, int Weight)> HonzeiWeights =
        new[]
        {
            (LineValue.OldYin,   1),
            (LineValue.YoungYang, 5),
            (LineValue.YoungYin,  7),
            (LineValue.OldYang,   3),
        };

    /// <summary>中筮法の確率表。三枚銅貨法と同一の比率を共有。</summary>
    public static readonly IReadOnlyList<(LineValue Value, int Weight)> ChuzeiWeights =
        CoinWeights;

    /// <summary>
    /// Chuzei maps to the same table instance as Coin, so the two methods draw identical lines for
    /// the same seed.
    /// </summary>
    private static IReadOnlyList<(LineValue Value, int Weight)> WeightsFor(CastMethod method) => method switch
    {
        CastMethod.Coin => CoinWeights,
        CastMethod.Honzei => HonzeiWeights,
        CastMethod.Chuzei => ChuzeiWeights,
        _ => throw new NotSupportedException($"{method} の確率テーブルは定義されていません。"),
    };

    /// <summary>与えた乱数ストリームから重み付きで1爻値を引く（テスト可能なstatic純粋部）。</summary>
    internal static LineValue DrawWeighted(SplitMix64 rng, IReadOnlyList<(LineValue Value, int Weight)> table)
    {
        // Walks the cumulative weights. For Coin the total is 8: pick 0 gives OldYin, 1–3
        // YoungYang, 4–6 YoungYin and 7 OldYang. Entry order is part of this mapping, so
        // reordering a table changes the results for existing seeds.
        var total = table.Sum(t => t.Weight);
        var pick = rng.NextInt(total);
        var acc = 0;
        foreach (var (value, weight) in table)
        {
            acc += weight;
            if (pick < acc) return value;
        }
        return table[^1].Value; // 到達しない想定の防御フォールバック
    }
}
