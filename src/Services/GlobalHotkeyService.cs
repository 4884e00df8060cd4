using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace TalkExplorer.Services;

/// <summary>
/// System-wide hotkeys for the newest floating card: Ctrl+Alt+Enter done, Ctrl+Alt+Right snooze,
/// Ctrl+Alt+Backspace delete. They are registered on a hidden window.
/// </summary>
public class GlobalHotkeyService
{
    private static readonly Lazy<GlobalHotkeyService> _instance = new(() => new GlobalHotkeyService());
    public static GlobalHotkeyService Shared => _instance.Value;

    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_NOREPEAT = 0x4000;
    private const int HotkeyDone = 1, HotkeySnooze = 2, HotkeyDelete = 3;
    private static readonly (int Id, uint Key)[] Hotkeys =
    {
        (HotkeyDone, 0x0D),   // VK_RETURN
        (HotkeySnooze, 0x27), // VK_RIGHT
        (HotkeyDelete, 0x08), // VK_BACK
    };

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private HwndSource? _source;

    private GlobalHotkeyService() { }

    public void Apply(bool on)
    {
        if (on == (_source != null)) return;
        if (on)
        {
            _source = new HwndSource(new HwndSourceParameters("TalkExplorerHotkeys") { Width = 0, Height = 0, WindowStyle = 0 });
            _source.AddHook(WndProc);
            foreach (var (id, key) in Hotkeys)
                if (!RegisterHotKey(_source.Handle, id, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, key))
                    Console.WriteLine($"⚠️ Hotkey {id} not registered (error {Marshal.GetLastWin32Error()})");
        }
        else
        {
            foreach (var (id, _) in Hotkeys) UnregisterHotKey(_source!.Handle, id);
            _source!.Dispose();
            _source = null;
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_HOTKEY) return IntPtr.Zero;
        var card = FloatingNotificationService.Shared.Newest;
        switch (wParam.ToInt32())
        {
            case HotkeyDone: card?.HotkeyDone(); break;
            case HotkeySnooze: card?.HotkeySnooze(); break;
            case HotkeyDelete: card?.HotkeyDelete(); break;
        }
        handled = true;
        return IntPtr.Zero;
    }
}
