/*
 * Turns a reading text into a talk script for a session of a chosen length. Each 【…】 section
 * becomes one chapter in the text's order, and the course minutes are shared out in proportion to
 * the sections' lengths by cumulative rounding, so the chapters' minutes always add up to the
 * course length and each chapter's start minute follows the one before.
 */
namespace ZhouyiPro.Application.Readings;

/// <summary>台本の1章（見出し・開始分・持ち時間・本文）。</summary>
public sealed record ScriptChapter(int Order, string Heading, int StartMinute, int Minutes, string Body);

/// <summary>鑑定文からコース時間に合わせた説明台本を作る。</summary>
public static class PresentationScriptBuilder
{
    /// <summary>選べるコースの長さ（分）。</summary>
    public static IReadOnlyList<int> AvailableCourseMinutes { get; } = [30, 45, 60, 90];

    public static IReadOnlyList<ScriptChapter> Build(string readingText, int courseMinutes)
    {
        var sections = ReadingTextSections.Split(readingText).Where(s => s.Content.Length > 0).ToList();
        var total = sections.Sum(s => s.Content.Length);
        var chapters = new List<ScriptChapter>(sections.Count);
        var covered = 0;
        var start = 0;
        foreach (var (heading, content) in sections)
        {
            covered += content.Length;
            var end = (int)Math.Round((double)courseMinutes * covered / total, MidpointRounding.AwayFromZero);
            chapters.Add(new ScriptChapter(chapters.Count + 1, heading, start, end - start, content));
            start = end;
        }
        return chapters;
    }
}
