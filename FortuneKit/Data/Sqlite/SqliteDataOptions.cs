/*
 * Where the SQLite database lives and the key that encrypts it.
 */
namespace FortuneKit.Data.Sqlite;

/// <summary>データベースファイルの場所と、その暗号化キー。</summary>
public sealed record SqliteDataOptions(string DatabasePath, string EncryptionKey);
