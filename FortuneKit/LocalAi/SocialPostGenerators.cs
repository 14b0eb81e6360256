/*
 * Social-media post drafts. LlamaServerSocialPostGenerator asks the local server to write the
 * post from the topic summary and hashtags; when the server is not available or fails,
 * OfflineSocialPostComposer fills a fixed template instead. Either way every forbidden term
 * (and each space-separated part of it, such as a family or given name) is removed from the draft.
 */
using System.Text;
using FortuneKit.Application.Operations;

namespace FortuneKit.LocalAi;

/// <summary>ローカルAIでSNS投稿の下書きを作る。使えないときはオフラインの下書き部品を使う。</summary>
public sealed class LlamaServerSocialPostGenerator(LlamaServerHost host, OfflineSocialPostComposer offlineComposer) : ISocialPostGenerator
{
    private const string SystemPrompt =
        "あなたは占い師のSNS投稿を下書きする日本語の編集者です。" +
        "渡された話題だけをもとに、誰にでも当てはまる前向きな投稿文を200字以内で書いてください。" +
        "個人名や個別の相談内容は書かず、断定的な予言はしないこと。" +
        "最後の行に、渡されたハッシュタグをそのまま並べてください。出力は投稿文のみとしてください。";

    public async Task<SocialPostDraft> GenerateAsync(SocialPostRequest request, CancellationToken cancellationToken)
    {
        string user = request.TopicSummary.Trim() + "\nハッシュタグ: " + OfflineSocialPostComposer.HashtagLine(request.Hashtags);
        string? draft = await host.CompleteAsync(SystemPrompt, user, cancellationToken);
        return draft is null
            ? new SocialPostDraft(offlineComposer.Compose(request), "ローカルAIが使えないため、定型の下書きを作りました。")
            : new SocialPostDraft(OfflineSocialPostComposer.RemoveForbidden(draft, request.ForbiddenTerms), "ローカルAIで下書きを作りました。");
    }
}

/// <summary>AIを使わないSNS投稿の下書き（話題の要約とハッシュタグを定型文に収める）。</summary>
public sealed class OfflineSocialPostComposer
{
    /// <summary>Heading, the summary lines ("／" starts a new line), a closing line and the hashtags.</summary>
    public string Compose(SocialPostRequest request)
    {
        var sb = new StringBuilder("【今日の占いメモ】\n");
        foreach (var part in request.TopicSummary.Split(['\n', '／'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            sb.Append(part).Append('\n');
        sb.Append("占いは今を見つめ直すための目安です。気になることがあれば、お気軽にご相談ください。\n");
        sb.Append(HashtagLine(request.Hashtags));
        return RemoveForbidden(sb.ToString().TrimEnd(), request.ForbiddenTerms);
    }

    internal static string HashtagLine(IReadOnlyList<string> hashtags) =>
        string.Join(" ", hashtags.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => "#" + t.Trim().TrimStart('#')).Distinct());

    internal static string RemoveForbidden(string text, IReadOnlyList<string>? forbiddenTerms)
    {
        // Whole terms go first, longest first, then their parts, so "山田 花子" leaves no "山田" or "花子".
        var terms = (forbiddenTerms ?? [])
            .SelectMany(term => new[] { term.Trim() }.Concat(term.Split([' ', '\u3000'], StringSplitOptions.RemoveEmptyEntries)))
            .Where(term => term.Length > 0)
            .Distinct()
            .OrderByDescending(term => term.Length);
        foreach (var term in terms)
            text = text.Replace(term, "", StringComparison.Ordinal);
        return text;
    }
}
