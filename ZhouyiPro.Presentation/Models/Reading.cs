namespace ZhouyiPro.Presentation.Models;

// ---- Customer --------------------------------------------------------------
/// <summary>個別鑑定専用: 顧客リストの1行。</summary>
public sealed record CustomerListItem(
    string CustomerId,
    string DisplayName,
    string Kana,
    System.DateOnly BirthDate,
    System.TimeOnly? BirthTime,
    string GenderLabel,
    string LastReading);

/// <summary>個別鑑定専用: 来訪予定リマインダ1行。</summary>
public sealed record CustomerAlert(string DisplayName, string When, string Detail);

// ---- Hexagram / line text -------------------------------------------------
/// <summary>卦の要約1行。</summary>
public sealed record HexagramSummaryRow(
    string Role, int No, string Symbol, string Name, string Reading,
    string UpperTrigramName, string LowerTrigramName, string Keyword, bool IsPrimary);

/// <summary>爻辞テキスト1行。</summary>
public sealed record LineTextRow(
    int Position, string PositionLabel, bool IsYang, bool IsChanging, bool IsFocus,
    string Original, string Yomikudashi, string Commentary, string VerdictsText);
