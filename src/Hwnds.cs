using System;
using System.Windows.Automation;

// Состояние окна верхнего уровня по его хэндлу — через UI Automation, как и всё чтение.
internal static class Hwnds
{
    // A window without WindowPattern reports NotSupported, which is not Minimized.
    public static bool Minimized(IntPtr hwnd)
    {
        return WindowVisualState.Minimized.Equals(
            AutomationElement.FromHandle(hwnd).GetCurrentPropertyValue(WindowPattern.WindowVisualStateProperty));
    }

    public static bool Unseen(IntPtr hwnd)
    {
        return true.Equals(AutomationElement.FromHandle(hwnd).GetCurrentPropertyValue(AutomationElement.IsOffscreenProperty));
    }
}
