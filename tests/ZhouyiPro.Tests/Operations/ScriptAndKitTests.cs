/*
 * Tests splitting reading text at 【】 headings and sharing course minutes between chapters. It also
 * covers parsing batch kinds, picking named customers and lecturer-kit masking, all using the same
 * sample text and readings.
 */
using ZhouyiPro.Application.Learning;
using ZhouyiPro.Application.Operations;
using ZhouyiPro.Application.Readings;
using ZhouyiPro.Core.Services;

namespace ZhouyiPro.Tests.Operations;

public class ScriptAndKitTests
{
    /// <summary>
    /// The text has a preamble before the first heading, a section with no body, and sections of
    /// different lengths.
    /// </summary>
    private const string Text = "前置き\n【総論（総合）】\n一行目\n二行目\n\n【本卦の意味】\n" + "本卦の説明。本卦の説明。本卦の説明。\n【空の節】\n\n【開運のヒント】\n短い。";

    [Fact]
    public void SectionsAreCutAtBracketedHeadings()
    {
        var sections = ReadingTextSections.Split(Text);

        // The preamble before the first heading is dropped, and the empty section is kept.
        Assert.Equal(new[] { "総論（総合）", "本卦の意味", "空の節", "開運のヒント" }, sections.Select(s => s.Heading));
        // Trailing blank lines are removed from a section's content.
        Assert.Equal("一行目\n二行目", sections[0].Content);
        Assert.Equal("", sections[2].Content);
        // Text with no heading gives no sections.
        Assert.Empty(ReadingTextSections.Split("見出しのない文"));
    }

    [Fact]
    public void ScriptSharesTheCourseMinutesByLength()
    {
        Assert.Contains(60, PresentationScriptBuilder.AvailableCourseMinutes);
        var chapters = PresentationScriptBuilder.Build(Text, 30);

        // The empty section gets no chapter.
        Assert.Equal(new[] { "総論（総合）", "本卦の意味", "開運のヒント" }, chapters.Select(c => c.Heading));
        // Minutes are shared in proportion to section length and add up to exactly 30.
        Assert.Equal(30, chapters.Sum(c => c.Minutes));
        Assert.True(chapters[1].Minutes > chapters[0].Minutes && chapters[0].Minutes > chapters[2].Minutes);
        // Each chapter starts at the total minutes of the chapters before it.
        Assert.Equal(chapters[0].Minutes, chapters[1].StartMinute);
    }

    [Fact]
    public void BatchPlanningParsesKindsAndSkipsNamelessCustomers()
    {
        // A null input selects every kind.
        Assert.Equal(Enum.GetValues<PremiumBatchKind>(), PremiumBatchKinds.Parse(null));
        // Matching ignores case, unknown names are skipped, and a repeated kind appears only once.
        Assert.Equal(new[] { PremiumBatchKind.Monthly, PremiumBatchKind.Techo }, PremiumBatchKinds.Parse("Monthly, techo,unknown,monthly"));

        var selection = PremiumBatchPlanner.SelectTargets([("C1", " サンプル 花子 "), ("C2", ""), ("C3", "サンプル 次郎")]);
        // Names are trimmed, and a customer with a blank name is skipped.
        Assert.Equal(new[] { ("C1", "サンプル 花子"), ("C3", "サンプル 次郎") }, selection.Targets);
        // A skipped customer is reported by id.
        Assert.Equal(new[] { "（氏名未登録：C2）" }, selection.SkippedNames);
    }

    [Fact]
    public void LecturerKitMasksDerivableStepsAtIntermediateLevel()
    {
        var reading = TestReadings.Manual("988888");
        var master = new EmbeddedHexagramMasterProvider();

        var express = LecturerKitContentBuilder.BuildSteps(reading, LecturerKitLevel.Express);
        var intermediate = LecturerKitContentBuilder.BuildSteps(reading, LecturerKitLevel.Intermediate);
        Assert.DoesNotContain(express, s => s.IsMasked);
        // At Intermediate level, steps 2 to 4 are masked for this reading; at Express level, no
        // step is masked.
        Assert.Equal(new[] { 2, 3, 4 }, intermediate.Where(s => s.IsMasked).Select(s => s.Order));
        Assert.Contains("第24卦「地雷復」", intermediate[1].Body);

        // The Express quiz has three questions.
        Assert.Equal(3, LecturerKitContentBuilder.BuildQuiz(reading, master, LecturerKitLevel.Express).Count);
        var quiz = LecturerKitContentBuilder.BuildQuiz(reading, master, LecturerKitLevel.Intermediate);
        // The last answer names the changing first line.
        Assert.StartsWith("初九", quiz[^1].Answer);
    }
}
