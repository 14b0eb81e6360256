/*
 * Cuts a reading text into its sections. A line that is wholly 【…】 starts a section whose heading
 * is the text inside the brackets; the lines up to the next such line are its content, trimmed.
 * Text before the first heading belongs to no section and is left out.
 */
namespace ZhouyiPro.Application.Readings;

/// <summary>鑑定文を【見出し】ごとの節に分ける。</summary>
public static class ReadingTextSections
{
    public static IReadOnlyList<(string Heading, string Content)> Split(string? text)
    {
        var sections = new List<(string Heading, string Content)>();
        string? heading = null;
        var content = new List<string>();
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var trimmed = line.Trim();
            if (trimmed.Length > 2 && trimmed[0] == '【' && trimmed[^1] == '】')
            {
                Flush();
                heading = trimmed[1..^1];
                continue;
            }
            content.Add(line);
        }
        Flush();
        return sections;

        void Flush()
        {
            if (heading is not null)
                sections.Add((heading, string.Join("\n", content).Trim()));
            content.Clear();
        }
    }
}
