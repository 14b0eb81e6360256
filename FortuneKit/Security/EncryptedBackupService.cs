/*
 * Writes and restores password-protected backups of the database file.
 * The service knows only the database's path, not its key, so the backup holds the database file
 * as it lies on disk (still encrypted with the database key): a restore brings it back for the
 * same database key (the same install's kept key, or the same configured key). The snapshot is read
 * after the connection pools are emptied, when no write is under way; the application writes in
 * short transactions. File layout: magic | salt (16) | nonce (12) | tag (16) | ciphertext, with
 * AES-256-GCM keyed by PBKDF2-SHA256 of the password; the magic and label are authenticated too.
 * Restore checks the magic, decrypts (a wrong password fails the tag check), empties the pools,
 * replaces the file and removes journal files left beside it.
 */
using System.Security.Cryptography;
using System.Text;
using FortuneKit.Application.Operations;
using Microsoft.Data.Sqlite;

namespace FortuneKit.Security;

/// <summary>データベースファイルをパスワードで暗号化してバックアップ・復元する。</summary>
public sealed class EncryptedBackupService(string databasePath, BackupFormatOptions format) : IApplicationBackupService
{
    private const int SaltSize = 16, NonceSize = 12, TagSize = 16, Iterations = 600_000;

    public async Task<BackupResult> CreateAsync(string destinationFolder, string password, CancellationToken ct = default)
    {
        SqliteConnection.ClearAllPools();
        byte[] snapshot;
        await using (var stream = new FileStream(databasePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            snapshot = new byte[stream.Length];
            await stream.ReadExactlyAsync(snapshot, ct);
        }
        var magic = Encoding.UTF8.GetBytes(format.Magic);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[snapshot.Length];
        using (var aes = new AesGcm(DeriveKey(password, salt), TagSize))
        {
            aes.Encrypt(nonce, snapshot, cipher, tag, AssociatedData());
        }
        Directory.CreateDirectory(destinationFolder);
        var path = Path.Combine(destinationFolder, $"{format.FileNamePrefix}-backup-{DateTime.Now:yyyyMMdd-HHmmss}.bak");
        await File.WriteAllBytesAsync(path, [.. magic, .. salt, .. nonce, .. tag, .. cipher], ct);
        return new BackupResult(true, path, $"バックアップを作成しました: {path}");
    }

    public async Task<BackupResult> RestoreAsync(string backupFile, string password, CancellationToken ct = default)
    {
        var data = await File.ReadAllBytesAsync(backupFile, ct);
        var magic = Encoding.UTF8.GetBytes(format.Magic);
        var headerSize = magic.Length + SaltSize + NonceSize + TagSize;
        if (data.Length < headerSize || !data.AsSpan(0, magic.Length).SequenceEqual(magic))
        {
            return new BackupResult(false, backupFile, "このファイルは本アプリのバックアップではありません。");
        }
        var salt = data.AsSpan(magic.Length, SaltSize);
        var nonce = data.AsSpan(magic.Length + SaltSize, NonceSize);
        var tag = data.AsSpan(magic.Length + SaltSize + NonceSize, TagSize);
        var cipher = data.AsSpan(headerSize);
        var plain = new byte[cipher.Length];
        try
        {
            using var aes = new AesGcm(DeriveKey(password, salt), TagSize);
            aes.Decrypt(nonce, cipher, tag, plain, AssociatedData());
        }
        catch (AuthenticationTagMismatchException)
        {
            return new BackupResult(false, backupFile, "パスワードが違うか、バックアップファイルが壊れています。");
        }
        SqliteConnection.ClearAllPools();
        var fullPath = Path.GetFullPath(databasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        var temp = fullPath + ".restoring";
        await File.WriteAllBytesAsync(temp, plain, ct);
        File.Move(temp, fullPath, overwrite: true);
        foreach (var suffix in new[] { "-journal", "-wal", "-shm" })
        {
            File.Delete(fullPath + suffix);
        }
        return new BackupResult(true, backupFile, "バックアップから復元しました。");
    }

    private byte[] AssociatedData() => Encoding.UTF8.GetBytes($"{format.Magic}\n{format.Label}");

    private static byte[] DeriveKey(string password, ReadOnlySpan<byte> salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
}
