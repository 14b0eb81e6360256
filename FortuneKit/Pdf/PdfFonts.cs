/*
 * Font registration for the PDF reports and the page count of a written PDF.
 */
using System.Text;
using System.Text.RegularExpressions;
using QuestPDF.Drawing;

namespace FortuneKit.Pdf;

/// <summary>鑑定書の書体を書体名で登録する。</summary>
public static class PdfFonts
{
    /// <summary>An installed Mincho used when none of the given files is present (Debian IPAex, then Windows).</summary>
    private static readonly string[] InstalledMincho =
    [
        "/usr/share/fonts/opentype/ipaexfont-mincho/ipaexm.ttf",
        "/usr/share/fonts/truetype/fonts-japanese-mincho.ttf",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "yumin.ttf"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "msmincho.ttc"),
    ];

    private static readonly HashSet<string> Registered = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// fontDirectory にある fileNames を familyName で登録する（一つの名につき一度だけ）。
    /// どれもなければ、インストール済みの明朝体を同じ名で登録する。
    /// </summary>
    public static void EnsureRegistered(string familyName, string fontDirectory, IEnumerable<string> fileNames)
    {
        lock (Registered)
        {
            if (!Registered.Add(familyName))
            {
                return;
            }

            foreach (var file in ResolveFiles(fontDirectory, fileNames))
            {
                using var stream = File.OpenRead(file);
                FontManager.RegisterFontWithCustomName(familyName, stream);
            }
        }
    }

    /// <summary>fontDirectory にある fileNames のうち存在するもの。一つもなければインストール済みの明朝体（一つ、なければ空）。</summary>
    public static IReadOnlyList<string> ResolveFiles(string fontDirectory, IEnumerable<string> fileNames)
    {
        var files = fileNames.Select(f => Path.Combine(fontDirectory, f)).Where(File.Exists).ToList();
        return files.Count > 0 ? files : InstalledMincho.Where(File.Exists).Take(1).ToList();
    }
}

/// <summary>PDF のページ数を数える。</summary>
public static class PdfPageCounter
{
    /// <summary>ページ辞書（/Type /Page）の数。書き出す PDF はページ辞書を圧縮しない。</summary>
    public static int Count(string pdfPath) =>
        Regex.Count(File.ReadAllText(pdfPath, Encoding.Latin1), @"/Type\s*/Page\b");
}
