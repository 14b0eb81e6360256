namespace ZhouyiPro.Presentation.ViewModels;

/// <summary>
/// 資料ライブラリのカテゴリ項目（識別名・表示名・件数）。
/// </summary>
public sealed record LibraryCategoryItem(string Name, string DisplayName, int Count);
