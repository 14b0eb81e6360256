/*
 * Lists the chapters of the two report editions as fixed, ordered key, name and description
 * triples. A separate CreateDefault method builds layout settings from these lists, with every
 * chapter enabled in catalog order and an empty custom chapter title and body. The Key strings are
 * what ReportChapterSetting stores, so each saved setting maps back to a catalog entry through its
 * key. Renaming a key would leave settings saved earlier pointing at a chapter that no longer
 * exists.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZhouyiPro.Application.Operations;

/// <summary>並び替えUIで章を識別するための一意キー・表示名・ひとこと説明。利用者が「何章を直しているか」を迷わないようにするために設ける。</summary>
public sealed record ReportChapterInfo(string Key, string DisplayName, string Description);

/// <summary>文庫本・フルコースそれぞれで「並び替え・入れ替え・有効/無効」が可能な章のキーと表示名を、成果物側の既定順そのままに並べておく。</summary>
public static class ReportLayoutCatalog
{
    /// <summary>
    /// This edition has six chapters. Five of its keys (overview, board, five-hexagram-map,
    /// line-position-guide and domain-reading) reappear with the same text in the complete
    /// list, so a key is unique only within its own list.
    /// </summary>
    public static IReadOnlyList<ReportChapterInfo> StandardChapters { get; } =
    [
        new ReportChapterInfo("overview", "鑑定の概要", "相談内容と立筮の構成"),
        new ReportChapterInfo("board", "卦象盤", "五卦一望（本卦・之卦・互卦・錯卦・綜卦）"),
        new ReportChapterInfo("five-hexagram-map", "五卦一望マップ（プロプレミアム限定）", "本卦を中心に見る、之卦・互卦・錯卦・綜卦との対応関係を線で結んだ看板図版"),
        new ReportChapterInfo("narrative", "鑑定本文", "六十四卦が照らす、あなたへの言葉"),
        new ReportChapterInfo("line-position-guide", "爻位論完全ガイド（プロプレミアム限定）", "得位/失位・中・正応/不応・比を六爻すべてで総覧し、爻位×八卦の深読みとあわせて掲載"),
        new ReportChapterInfo("domain-reading", "領域リーディング（プロプレミアム限定）", "六爻位を人生領域・立場に対応づけて読み解く、本製品独自の整理"),
    ];

    /// <summary>
    /// This edition has seventeen chapters and includes every key in the standard list but narrative,
    /// though not always at the same place in the order; domain-reading comes last in both lists.
    /// </summary>
    public static IReadOnlyList<ReportChapterInfo> CompleteChapters { get; } =
    [
        new ReportChapterInfo("overview", "鑑定の概要", "相談内容と立筮の構成"),
        new ReportChapterInfo("board", "卦象盤", "五卦一望（本卦・之卦・互卦・錯卦・綜卦）"),
        new ReportChapterInfo("five-hexagram-map", "五卦一望マップ（プロプレミアム限定）", "本卦を中心に見る、之卦・互卦・錯卦・綜卦との対応関係を線で結んだ看板図版"),
        new ReportChapterInfo("cast-summary", "立筮の要約", "質問・立筮法・得卦の要約"),
        new ReportChapterInfo("keyword-deep-dive", "卦のキーワード深読み（プロプレミアム限定）", "本卦の核心概念を人生全般の視点で深読み（主要25卦のみ）"),
        new ReportChapterInfo("five-hexagram-full", "五卦一望完全解説", "本卦・之卦・互卦・錯卦・綜卦のすべてを、卦辞・大象・現代語解説・読み筋まで掲載"),
        new ReportChapterInfo("trigram-pair-deep-dive", "上下卦の組み合わせ深読み（プロプレミアム限定）", "本卦の上卦・下卦それぞれの性質と噛み合い方の深読み"),
        new ReportChapterInfo("derived-reading-deep-dive", "互卦・錯卦・綜卦の読み筋深読み（プロプレミアム限定）", "本卦の上卦グループ別に見る、互卦・錯卦・綜卦の読み方の指針"),
        new ReportChapterInfo("changing-line-deep-dive", "変爻深読み", "朱熹式の該当爻辞（原文・書き下し・現代語）と、全六爻の爻位論"),
        new ReportChapterInfo("changing-count-deep-dive", "変爻数の深読み（プロプレミアム限定）", "変爻の本数（0〜6本）別の読み方の指針・焦点・注意"),
        new ReportChapterInfo("line-position-chart", "爻位論図", "得位・中・応・比を図示した爻位論チャート"),
        new ReportChapterInfo("line-position-guide", "爻位論完全ガイド（プロプレミアム限定）", "得位/失位・中・正応/不応・比を六爻すべてで総覧し、爻位×八卦の深読みとあわせて掲載"),
        new ReportChapterInfo("seasonal", "十二消息・季節", "立筮時点の節気と十二消息卦が示す季節の巡り"),
        new ReportChapterInfo("seasonal-deep-dive", "十二消息卦の深読み（プロプレミアム限定）", "十二消息卦12期それぞれの深読み解説"),
        new ReportChapterInfo("theme-guidance", "テーマ別指針", "ご相談テーマに沿った指針"),
        new ReportChapterInfo("theme-hexagram-deep-dive", "卦とテーマの深読み（プロプレミアム限定）", "本卦とご相談テーマ（恋愛・仕事）の組み合わせの深読み解説"),
        new ReportChapterInfo("domain-reading", "領域リーディング（プロプレミアム限定）", "六爻位を人生領域・立場に対応づけて読み解く、本製品独自の整理"),
    ];

    /// <summary>文庫本・フルコースの既定章構成を、すべての章を表示・標準の順序として返す。</summary>
    public static ReportLayoutSettings CreateDefault() => new(
        StandardChapters.Select(c => new ReportChapterSetting(c.Key, true)).ToList(),
        CompleteChapters.Select(c => new ReportChapterSetting(c.Key, true)).ToList(),
        "", "");
}
