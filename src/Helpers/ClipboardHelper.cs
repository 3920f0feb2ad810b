namespace StickyMemo.Helpers;

public static class ClipboardHelper
{
    /// <summary>Puts text on the clipboard; false when another program holds it open.</summary>
    public static bool TrySetText(string text)
    {
        try
        {
            System.Windows.Clipboard.SetText(text);
            return true;
        }
        catch (System.Runtime.InteropServices.ExternalException) { return false; }
    }
}
