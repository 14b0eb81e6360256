/*
 * Builds a cast from values the user supplies, with no random draw, so the result carries no seed.
 * A list of exactly six line values is taken as is. Otherwise a hexagram number and one changing
 * position are expanded through RyakuzeiRecovery into six values with a single old line.
 */
using System;
using System.Collections.Generic;
using ZhouyiPro.Core.Domain;

namespace ZhouyiPro.Core.Services.Casting;

/// <summary>
/// 手動入力立筮法プロバイダ。爻を人間が直接指定する：
/// <list type="bullet">
///   <item><c>ManualLines</c>…六爻を<see cref="LineValue"/>で直接指定する。</item>
///   <item>
///     <c>RyakuzeiHexagramNo</c> + <c>RyakuzeiChangingLine</c>…略筮で得た本卦と変爻から
///     <see cref="RyakuzeiRecovery.Recover"/>で六爻を回復する。
///   </item>
/// </list>
/// 受け入れは上記2経路に限る。
/// </summary>
public sealed class ManualCastProvider : ICastProvider
{
    private readonly IHexagramMasterProvider _master;

    public ManualCastProvider(IHexagramMasterProvider master)
    {
        ArgumentNullException.ThrowIfNull(master);
        _master = master;
    }

    public bool CanHandle(CastMethod method) => method == CastMethod.Manual;

    public CastResult Cast(CastRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!CanHandle(request.Method))
            throw new NotSupportedException($"{request.Method} はこのプロバイダでは処理できません（Manual専用）。");

        IReadOnlyList<LineValue> lines;
        // ManualLines wins whenever it has six entries, even if the hexagram pair is also set. A
        // list of any other length is ignored and the pair is tried instead.
        if (request.ManualLines is { Count: 6 } manual)
        {
            lines = manual;
        }
        else if (request.RyakuzeiHexagramNo is { } hexNo && request.RyakuzeiChangingLine is { } changing)
        {
            lines = RyakuzeiRecovery.Recover(_master.GetHexagram(hexNo), changing);
        }
        else
        {
            throw new ArgumentException(
                "手動入力には ManualLines（6件）、または RyakuzeiHexagramNo と RyakuzeiChangingLine の組のいずれかを指定する必要があります。",
                nameof(request));
        }

        return new CastResult(
            request.Method, lines, null, DateTimeOffset.Now,
            request.Question, request.Theme);
    }
}
