/*
 * Opens pooled connections to the encrypted database. The key goes in as the connection string's
 * Password, which SQLite3 Multiple Ciphers (the SQLite3MC bundle) turns into PRAGMA key, so the file
 * on disk is encrypted. Microsoft.Data.Sqlite initialises SQLitePCL itself, once, through the
 * bundle's Batteries_V2. The database's folder is created here; disposing the factory empties the
 * connection pools so that no handle on the file stays open.
 */
using Microsoft.Data.Sqlite;

namespace FortuneKit.Data.Sqlite;

/// <summary>暗号化データベースへの接続を開く。</summary>
public interface ISqliteConnectionFactory
{
    Task<SqliteConnection> OpenAsync(CancellationToken ct = default);
}

/// <summary>SqliteDataOptions のパスとキーで接続を開く（プール使用）。</summary>
public sealed class SqliteConnectionFactory : ISqliteConnectionFactory, IDisposable
{
    private readonly string _connectionString;

    public SqliteConnectionFactory(SqliteDataOptions options)
    {
        var path = Path.GetFullPath(options.DatabasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Password = options.EncryptionKey,
            Pooling = true,
        }.ToString();
    }

    public async Task<SqliteConnection> OpenAsync(CancellationToken ct = default)
    {
        var connection = new SqliteConnection(_connectionString);
        try
        {
            await connection.OpenAsync(ct);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    public void Dispose() => SqliteConnection.ClearAllPools();
}
