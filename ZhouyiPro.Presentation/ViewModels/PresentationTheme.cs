/*
 * Four reading-screen display modes, numbered 0 to 3 by declaration order.
 */
namespace ZhouyiPro.Presentation.ViewModels;

public enum PresentationTheme
{
    HexagramBoard,
    FiveHexagramMap,
    LinePosition,
    ThemeReading
}
