/*
 * Reading-text polishers: LlamaServerTextPolisher asks the local server to smooth the wording
 * under a fixed system prompt and hands over to the offline polisher when the server is not
 * available or fails. OfflineTextPolisher tidies whitespace and repeated lines by fixed rules and
 * adds its trailer once.
 */
using System.Text;
using System.Text.RegularExpressions;
using FortuneKit.Application.Operations;

namespace FortuneKit.LocalAi;

/// <summary>ローカルAIで鑑定文を整える。使えないときはオフライン整形へ切り替える。</summary>
public sealed class LlamaServerTextPolisher(LlamaServerHost host, string systemPrompt, OfflineTextPolisher fallback) : ILocalTextPolisher
{
    public async Task<PolishResult> PolishAsync(string text, CancellationToken cancellationToken)
    {
        string? polished = await host.CompleteAsync(systemPrompt, text, cancellationToken);
        return polished is null
            ? await fallback.PolishAsync(text, cancellationToken)
            : new PolishResult(polished, "ローカルAIで鑑定文を整えました。");
    }
}

/// <summary>AIを使わない整形：空白と重複行を整え、末尾に定型文を一度だけ添える。</summary>
public sealed partial class OfflineTextPolisher(string trailer) : ILocalTextPolisher
{
    public Task<PolishResult> PolishAsync(string text, CancellationToken cancellationToken)
    {
        var sb = new StringBuilder();
        string? previous = null;
        bool blankPending = false;
        foreach (var raw in text.ReplaceLineEndings("\n").Split('\n'))
        {
            string line = SpaceRun().Replace(raw, " ").TrimEnd();
            if (line.Length == 0)
            {
                blankPending = sb.Length > 0;
                continue;
            }
            // A line that repeats the line before it (ignoring blank lines between) is dropped.
            if (line.Trim() == previous) continue;
            if (blankPending) sb.Append('\n');
            sb.Append(line).Append('\n');
            previous = line.Trim();
            blankPending = false;
        }
        string tidy = sb.ToString().TrimEnd();
        if (!tidy.Contains(trailer, StringComparison.Ordinal))
            tidy = tidy.Length == 0 ? trailer : tidy + "\n\n" + trailer;
        return Task.FromResult(new PolishResult(tidy, "ローカルAIが使えないため、オフライン整形で仕上げました。"));
    }

    [GeneratedRegex("[ \t]{2,}")]
    private static partial Regex SpaceRun();
}
