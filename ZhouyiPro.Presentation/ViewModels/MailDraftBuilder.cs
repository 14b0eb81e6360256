/*
 * Turns a written reading into an e-mail draft near a character target. Build splits the reading
 * into sections and first takes those whose headings match the category's keywords, in keyword
 * order. It then tops up with the rest in document order. Both passes go through one local helper
 * that shares the running total and the set of chosen indexes.
 */
using ZhouyiPro.Application.Readings;

namespace ZhouyiPro.Presentation.ViewModels;

public static class MailDraftBuilder
{
    public sealed record CategoryOption(
        string Id,
        string Label,
        IReadOnlyList<string> PriorityKeywords);

    private static readonly string[] CoreFillerKeywords =
    {
        "総論",
        "本卦の意味",
        "変爻と焦点爻辞",
        "五卦の構造",
        "爻位論",
        "開運のヒント",
        "鑑定にあたって"
    };

    private static readonly string[] ThemeKeywords =
    {
        "テーマ別の深掘り",
        "卦とテーマの深読み"
    };

    private static string[] Prepend(string[] head, string[] tail) => head.Concat(tail).ToArray();

    /// <summary>
    /// All categories share one keyword list with the theme keywords first, so theme sections claim
    /// the length budget before the core ones.
    /// </summary>
    public static readonly IReadOnlyList<CategoryOption> Categories = new[]
    {
        new CategoryOption("総合", "総合", Prepend(ThemeKeywords, CoreFillerKeywords)),
        new CategoryOption("恋愛・結婚", "恋愛・結婚", Prepend(ThemeKeywords, CoreFillerKeywords)),
        new CategoryOption("仕事・転職", "仕事・転職", Prepend(ThemeKeywords, CoreFillerKeywords)),
        new CategoryOption("対人", "対人", Prepend(ThemeKeywords, CoreFillerKeywords)),
        new CategoryOption("金運", "金運", Prepend(ThemeKeywords, CoreFillerKeywords)),
        new CategoryOption("健康", "健康", Prepend(ThemeKeywords, CoreFillerKeywords))
    };

    public static CategoryOption ResolveCategory(string categoryId)
    {
        // Exact ordinal id match; any other id, including null, yields the first category.
        return Categories.FirstOrDefault(c => c.Id == categoryId) ?? Categories[0];
    }

    public static CategoryOption ResolveCategoryFromLoose(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Categories[0];
        }

        var trimmed = text.Trim();
        var match = Categories.FirstOrDefault(c => c.Id.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            return match;
        }

        // Substring match in either direction, e.g. "金運を知りたい" contains the label "金運"; after that
        // come a few fixed aliases such as "人間関係" → 対人.
        var legacy = Categories.FirstOrDefault(c =>
            c.Label.Contains(trimmed, StringComparison.Ordinal) ||
            trimmed.Contains(c.Label, StringComparison.Ordinal));
        if (legacy is not null)
        {
            return legacy;
        }

        return trimmed switch
        {
            "結婚" => Categories.First(c => c.Id == "恋愛・結婚"),
            "転職" => Categories.First(c => c.Id == "仕事・転職"),
            "人間関係" => Categories.First(c => c.Id == "対人"),
            _ => Categories[0]
        };
    }

    public sealed record MailDraftResult(
        string Text,
        int CharCount,
        int TargetChars,
        int LowerBound,
        int UpperBound,
        IReadOnlyList<string> UsedHeadings);

    public static MailDraftResult Build(string readingText, string categoryId, int targetChars)
    {
        var category = ResolveCategory(categoryId);
        var sections = ReadingTextSections
            .Split(readingText)
            .Where(s => !string.IsNullOrWhiteSpace(s.Content))
            .ToList();

        // For targetChars 1000: lowerTarget 850, upperBound 1150.
        var lowerTarget = (int)Math.Floor(targetChars * 0.85);
        var upperBound = (int)Math.Ceiling(targetChars * 1.15);

        var usedIndex = new HashSet<int>();
        var total = 0;

        // Skips chosen sections and rejects one that would push total past upperBound, but the
        // first section is always taken, so a single oversized section still gives a non-empty
        // draft.
        void AddIfFits(int i)
        {
            if (usedIndex.Contains(i))
            {
                return;
            }

            var len = SectionLength(sections[i]);
            if (total > 0 && total + len > upperBound)
            {
                return;
            }

            usedIndex.Add(i);
            total += len;
        }

        foreach (var keyword in category.PriorityKeywords)
        {
            if (total >= lowerTarget)
            {
                break;
            }

            // Every matching section is tried here without rechecking lowerTarget, so one keyword
            // may carry total well past it, though never past upperBound.
            for (var i = 0; i < sections.Count; i++)
            {
                if (usedIndex.Contains(i) || !sections[i].Heading.Contains(keyword, StringComparison.Ordinal))
                {
                    continue;
                }

                AddIfFits(i);
            }
        }

        if (total < lowerTarget)
        {
            for (var i = 0; i < sections.Count && total < lowerTarget; i++)
            {
                AddIfFits(i);
            }
        }

        // The output keeps the reading's original order, not the order in which sections were
        // picked.
        var ordered = sections
            .Where((_, i) => usedIndex.Contains(i))
            .ToList();

        var assembled = string.Join(
            "\n\n",
            ordered.Select(static s => s.Heading + "\n" + s.Content));

        // CharCount includes the blank-line separators, which SectionLength leaves out, so it runs
        // 2 characters per extra section above the budgeted total.
        return new MailDraftResult(
            assembled,
            assembled.Length,
            targetChars,
            lowerTarget,
            upperBound,
            ordered.Select(static s => s.Heading).ToList());
    }

    private static int SectionLength((string Heading, string Content) section)
    {
        // The +1 is the newline placed between heading and content when the draft is assembled.
        return section.Heading.Length + 1 + section.Content.Length;
    }
}
