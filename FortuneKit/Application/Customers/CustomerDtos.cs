/*
 * Requests and rows of the customer store: the search query, a customer's fields (to create or
 * update), the list row with the theme of the newest reading, and a reading session to save.
 * A default BirthDate means the birth date is unknown.
 */
using FortuneKit.Domain;

namespace FortuneKit.Application.Customers;

/// <summary>顧客検索（空白のキーワードは全件）。</summary>
public sealed record CustomerSearchQuery(string Keyword, int Limit, int Offset = 0);

/// <summary>顧客の入力内容（登録と更新）。</summary>
public sealed record CreateCustomerRequest(
    string DisplayName,
    string Kana,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    Gender Gender,
    string Contact,
    string Memo);

/// <summary>顧客一覧の1行（最新の鑑定テーマ付き。鑑定がなければ null）。</summary>
public sealed record CustomerSummaryDto(
    string CustomerId,
    string DisplayName,
    string Kana,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    Gender Gender,
    string? LastReadingTheme);

/// <summary>顧客に保存する鑑定1回分。</summary>
public sealed record CreateReadingSessionRequest(
    string CustomerId,
    string RulesetId,
    string Theme,
    string SubjectName,
    string Question,
    string Memo,
    string ReadingText,
    string ChartSnapshotJson);
