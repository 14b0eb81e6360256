/*
 * The start-up update check. The product names no update feed anywhere (only its product id), so
 * there is nothing to ask: the check returns at once and never shows a prompt.
 */
using System.Windows;

namespace FortuneKit.Wpf;

/// <summary>起動後の更新確認（更新の配信元が定められていないため、何も確認しない）。</summary>
public static class UpdatePrompt
{
    public static void StartBackgroundCheck(Window owner, string productId, bool silentOnNone)
    {
        // 更新情報の配信元が製品のどこにも定められていないので、確認するものがなく、すぐに戻る。
    }
}
