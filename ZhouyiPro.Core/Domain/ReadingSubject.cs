namespace ZhouyiPro.Core.Domain;

/// <summary>
/// 占の対象（名前と題）。占術イベントの「誰を」軸を担う値オブジェクト。
/// </summary>
/// <param name="DisplayName">表示名（漢字正規化は行わない）。</param>
/// <param name="Question">利用者が立てた題。</param>
/// <param name="Theme">主題の文字列。</param>
public sealed record ReadingSubject(string DisplayName, string Question, string Theme);
