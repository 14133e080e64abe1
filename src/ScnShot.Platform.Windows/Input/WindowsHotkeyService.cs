/*
 * Public calls never touch the hotkey APIs from the caller's thread. Register and SetBackupHotkey
 * send private WM_APP messages to the hidden window, so RegisterHotKey and the hook install run on
 * the loop thread that owns that window, and SendMessage blocks until the answer comes back. The
 * constructor waits until the window exists, so _hwnd is either set or known to be zero before any
 * call. Dispose closes the window, whose WM_DESTROY handler releases the hotkeys and the hook, and
 * then waits for the thread to finish.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ScnShot.Core.Platform;
using ScnShot.Core.Settings;
using static ScnShot.Platform.Windows.NativeMethods;

namespace ScnShot.Platform.Windows.Input;

/// <summary>
/// Global PrintScreen hotkey (plus an optional backup combination). A dedicated STA thread owns a
/// message-only window, registers the hotkeys and pumps their messages; when another program holds
/// PrintScreen, a low-level keyboard hook on the same thread catches the key instead.
/// <see cref="HotkeyPressed"/> is raised on that thread.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed unsafe class WindowsHotkeyService : IHotkeyService
{
    private const int CaptureHotkeyId = 1;
    private const int BackupHotkeyId = 2;
    private const uint WM_REGISTER_CAPTURE = WM_APP + 1;
    private const uint WM_SET_BACKUP = WM_APP + 2;
    private const uint WM_HOOK_PRESSED = WM_APP + 3;

    /// <summary>
    /// A unique class name lets several instances each register their own window class without
    /// colliding.
    /// </summary>
    private readonly string _className = $"ScnShot.Hotkeys.{Guid.NewGuid():N}";
    /// <summary>
    /// The delegates are held in fields so the function pointers given to Windows stay valid for as
    /// long as the window and hook exist.
    /// </summary>
    private readonly WndProc _wndProc;
    private readonly HookProc _hookProc;
    private readonly Thread _thread;
    private IntPtr _hwnd;
    private IntPtr _hook;
    /// <summary>
    /// Records whether the hook last saw PrintScreen down, so key auto-repeat raises only one event
    /// per press.
    /// </summary>
    private bool _printScreenDown;
    private bool _disposed;

    public event EventHandler? HotkeyPressed;

    public WindowsHotkeyService()
    {
        _wndProc = WindowProc;
        _hookProc = KeyboardHookProc;

        using var ready = new ManualResetEventSlim();
        _thread = new Thread(() => RunMessageLoop(ready)) { IsBackground = true, Name = "ScnShot hotkeys" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // Blocks until the loop thread has tried to create the window. If creation failed, _hwnd
        // stays zero and the thread ends without pumping messages.
        ready.Wait();
    }

    public HotkeyRegistrationResult Register()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The window procedure returns the mode as an int in the message result, which is cast
        // back here. Without a window the result is None.
        var mode = _hwnd == IntPtr.Zero
            ? HotkeyRegistrationMode.None
            : (HotkeyRegistrationMode)(int)SendMessage(_hwnd, WM_REGISTER_CAPTURE, IntPtr.Zero, IntPtr.Zero);

        return mode == HotkeyRegistrationMode.None
            ? new HotkeyRegistrationResult(mode, "ScnShot could not register the PrintScreen hotkey. Start captures from the tray icon instead.")
            : new HotkeyRegistrationResult(mode);
    }

    public bool SetBackupHotkey(BackupHotkeyPreset preset)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The window procedure answers 1 for success and 0 for failure.
        return _hwnd != IntPtr.Zero && SendMessage(_hwnd, WM_SET_BACKUP, (int)preset, IntPtr.Zero) != IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_hwnd != IntPtr.Zero)
        {
            // WM_CLOSE -> DestroyWindow -> WM_DESTROY releases everything and ends the message loop.
            SendMessage(_hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }

        // If the window was never created, the thread has already ended and the join returns at
        // once.
        _thread.Join();
        HotkeyPressed = null;
    }

    private void RunMessageLoop(ManualResetEventSlim ready)
    {
        var instance = GetModuleHandle(null);
        fixed (char* className = _className)
        {
            var windowClass = new WNDCLASSEX
            {
                cbSize = sizeof(WNDCLASSEX),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
                hInstance = instance,
                lpszClassName = (IntPtr)className,
            };
            RegisterClassEx(ref windowClass);
        }

        _hwnd = CreateWindowEx(0, _className, null, 0, 0, 0, 0, 0, HWND_MESSAGE, IntPtr.Zero, instance, IntPtr.Zero);
        // This is signalled right after creation so the constructor sees _hwnd, and the loop
        // starts afterwards.
        ready.Set();

        if (_hwnd != IntPtr.Zero)
        {
            // GetMessage returns 0 on WM_QUIT and -1 on error, and either value ends the loop.
            while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
            {
                TranslateMessage(msg);
                DispatchMessage(msg);
            }
        }

        UnregisterClass(_className, instance);
    }

    private IntPtr WindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        switch (msg)
        {
            case WM_HOTKEY:
            case WM_HOOK_PRESSED:
                HotkeyPressed?.Invoke(this, EventArgs.Empty);
                return IntPtr.Zero;
            case WM_REGISTER_CAPTURE:
                return (int)RegisterCaptureKey(hwnd);
            case WM_SET_BACKUP:
                return RegisterBackupKey(hwnd, (BackupHotkeyPreset)(int)wParam) ? 1 : 0;
            case WM_DESTROY:
                UnregisterHotKey(hwnd, CaptureHotkeyId);
                UnregisterHotKey(hwnd, BackupHotkeyId);
                if (_hook != IntPtr.Zero)
                {
                    UnhookWindowsHookEx(_hook);
                    _hook = IntPtr.Zero;
                }

                PostQuitMessage(0);
                return IntPtr.Zero;
            default:
                return DefWindowProc(hwnd, msg, wParam, lParam);
        }
    }

    private HotkeyRegistrationMode RegisterCaptureKey(IntPtr hwnd)
    {
        // Dropping any earlier registration first lets Register be called again without failing on
        // its own hotkey.
        UnregisterHotKey(hwnd, CaptureHotkeyId);
        // RegisterHotKey fails when PrintScreen is already registered elsewhere, which leads to
        // the hook fallback below.
        if (RegisterHotKey(hwnd, CaptureHotkeyId, MOD_NOREPEAT, VK_SNAPSHOT))
        {
            return HotkeyRegistrationMode.NativeHotkey;
        }

        if (_hook == IntPtr.Zero)
        {
            _hook = SetWindowsHookEx(WH_KEYBOARD_LL, Marshal.GetFunctionPointerForDelegate(_hookProc), GetModuleHandle(null), 0);
        }

        return _hook != IntPtr.Zero ? HotkeyRegistrationMode.LowLevelHookFallback : HotkeyRegistrationMode.None;
    }

    private static bool RegisterBackupKey(IntPtr hwnd, BackupHotkeyPreset preset)
    {
        UnregisterHotKey(hwnd, BackupHotkeyId);
        var (modifiers, key) = preset switch
        {
            BackupHotkeyPreset.CtrlShift4 => (MOD_CONTROL | MOD_SHIFT, (uint)'4'),
            BackupHotkeyPreset.CtrlShiftX => (MOD_CONTROL | MOD_SHIFT, (uint)'X'),
            BackupHotkeyPreset.CtrlAltS => (MOD_CONTROL | MOD_ALT, (uint)'S'),
            _ => (0u, 0u),
        };

        // A preset that maps to no key clears the backup hotkey and counts as success. CtrlShiftX,
        // for example, registers Ctrl+Shift+X.
        return key == 0 || RegisterHotKey(hwnd, BackupHotkeyId, modifiers | MOD_NOREPEAT, key);
    }

    private IntPtr KeyboardHookProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // Negative nCode values must be passed on untouched, and only PrintScreen events are
        // handled here.
        if (nCode >= 0 && ((KBDLLHOOKSTRUCT*)lParam)->vkCode == VK_SNAPSHOT)
        {
            var isDown = (uint)wParam is WM_KEYDOWN or WM_SYSKEYDOWN;
            // For the sequence down, repeated down, up, only the first down posts a message,
            // because _printScreenDown stays true until the up event arrives.
            if (isDown && !_printScreenDown)
            {
                // Raise from the window procedure so the hook returns immediately.
                PostMessage(_hwnd, WM_HOOK_PRESSED, IntPtr.Zero, IntPtr.Zero);
            }

            _printScreenDown = isDown;
            return 1; // swallow PrintScreen so the system does not handle it as well
        }

        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }
}
