/*
 * Center button choices; the converter matches them by their names as text.
 */
namespace Galvenex.Bootstrapper.UX.Converter
{
    /// <summary>
    /// ウィンドウ中央に表示するボタン
    /// </summary>
    public enum DispCenterButtons
    {
        Next,
        Install,
        Finished,
    }
}
