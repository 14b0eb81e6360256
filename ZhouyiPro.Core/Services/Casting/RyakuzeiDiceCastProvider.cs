/*
 * Casts by drawing a lower trigram, an upper trigram and a changing position from one seeded
 * stream. It then looks up the hexagram their six lines form and expands it through
 * RyakuzeiRecovery, so exactly one line changes. Each of the 8 × 8 × 6 = 384 outcomes is equally
 * likely.
 */
using System;
using ZhouyiPro.Core.Domain;

namespace ZhouyiPro.Core.Services.Casting;

/// <summary>
/// 略筮法（Ryakuzei）・ダイス立筮法（Dice）の自動実行プロバイダ。
///
/// <para>
/// 下卦・上卦を八卦masterから独立に一様抽出し（8×8=64通りが等確率）、
/// 変爻を1〜6から一様に選ぶ。得た本卦と変爻から
/// <see cref="RyakuzeiRecovery.Recover"/>で六爻の爻値列を回復する。
/// </para>
/// </summary>
public sealed class RyakuzeiDiceCastProvider : ICastProvider
{
    private readonly IHexagramMasterProvider _master;

    public RyakuzeiDiceCastProvider(IHexagramMasterProvider master)
    {
        ArgumentNullException.ThrowIfNull(master);
        _master = master;
    }

    public bool CanHandle(CastMethod method)
        => method is CastMethod.Ryakuzei or CastMethod.Dice;

    public CastResult Cast(CastRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!CanHandle(request.Method))
            throw new NotSupportedException(
                $"{request.Method} はこのプロバイダでは処理できません（Ryakuzei/Dice専用）。");

        var trigrams = _master.GetTrigrams();
        // The draws below index a list of exactly eight, so any other count is rejected before the
        // stream is created.
        if (trigrams.Count != 8)
            throw new InvalidOperationException(
                $"八卦masterが8件ではありません（{trigrams.Count}件）。立筮できません。");

        var seed = request.Seed ?? System.Random.Shared.NextInt64();
        var rng = new SplitMix64(seed);

        // The draw order is lower, upper, then changing; swapping it changes results for existing
        // seeds. NextInt(8) never rejects, because 2^64 divides evenly by 8.
        var lower = trigrams[rng.NextInt(8)];
        var upper = trigrams[rng.NextInt(8)];
        var changing = rng.NextInt(6) + 1;

        var lines6 = lower.Lines3 + upper.Lines3;
        var hexagram = _master.FindByLines(lines6)
            ?? throw new InvalidOperationException(
                $"lines '{lines6}'（下卦={lower.Name}・上卦={upper.Name}）に対応する卦が見つかりません。");

        var recovered = RyakuzeiRecovery.Recover(hexagram, changing);

        return new CastResult(
            request.Method, recovered, seed, DateTimeOffset.Now,
            request.Question, request.Theme);
    }
}
