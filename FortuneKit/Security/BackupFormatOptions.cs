/*
 * What marks a backup file as this application's: the magic at the start of the file, a label
 * bound into the encryption (a file made for another label does not decrypt), and the prefix of
 * the file names.
 */
namespace FortuneKit.Security;

/// <summary>暗号化バックアップファイルの形式情報。</summary>
public sealed record BackupFormatOptions(string Magic, string Label, string FileNamePrefix);
