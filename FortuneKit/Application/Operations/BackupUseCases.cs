/*
 * The backup port and the two use cases the settings screen calls: write a password-protected
 * backup of the data into a folder, and put a backup back. A refused restore (wrong password or
 * not a backup of this application) comes back as Succeeded = false with a message to show.
 */
namespace FortuneKit.Application.Operations;

/// <summary>バックアップ作成・復元の結果（FilePath は作成・読込したファイル）。</summary>
public sealed record BackupResult(bool Succeeded, string FilePath, string Message);

/// <summary>データのバックアップと復元。</summary>
public interface IApplicationBackupService
{
    Task<BackupResult> CreateAsync(string destinationFolder, string password, CancellationToken ct = default);
    Task<BackupResult> RestoreAsync(string backupFile, string password, CancellationToken ct = default);
}

/// <summary>パスワードで暗号化したバックアップをフォルダへ書き出す。</summary>
public sealed class CreateBackupUseCase(IApplicationBackupService backup)
{
    public Task<BackupResult> ExecuteAsync(string destinationFolder, string password, CancellationToken ct = default) =>
        backup.CreateAsync(destinationFolder, password, ct);
}

/// <summary>バックアップファイルからデータを復元する。</summary>
public sealed class RestoreBackupUseCase(IApplicationBackupService backup)
{
    public Task<BackupResult> ExecuteAsync(string backupFile, string password, CancellationToken ct = default) =>
        backup.RestoreAsync(backupFile, password, ct);
}
