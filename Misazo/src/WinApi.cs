/*
 * Windows calls the engine and the bar need beyond KeyNames and ScreenGrab: the program in front and the keys.
 * FgExe names the executable of the foreground window, lower-case, or "" when it can't be had; FgRect gives
 * that window's place on the screen. HookKeys sets a low-level keyboard hook (WH_KEYBOARD_LL) that reports
 * every key down and up by virtual-key code and passes the key on; Unhook removes it. On Windows the hook
 * needs a message loop on the installing thread, so the bar installs it on its UI thread.
 */
namespace Misazo;

using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

/// <summary>user32 호출 (맨 앞 창, 키보드 훅)</summary>
public static class WinApi
{
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint hWnd, out RECT r);
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW")] static extern nint SetWindowsHookEx(int idHook, HookProc proc, nint hMod, uint threadId);
    [DllImport("user32.dll")] static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);
    [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(nint hhk);

    delegate nint HookProc(int nCode, nint wParam, nint lParam);
    [StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; }
    // 훅이 걸린 동안 대리자가 수거되지 않게 붙잡아 둔다
    static readonly Dictionary<nint, HookProc> Hooks = new();

    /// <summary>맨 앞 창의 실행 파일 이름 (소문자, 모르면 "")</summary>
    public static string FgExe()
    {
        try
        {
            var h = GetForegroundWindow();
            if (h == 0) return "";
            GetWindowThreadProcessId(h, out var pid);
            if (pid == 0) return "";
            using var p = Process.GetProcessById((int)pid);
            return (p.ProcessName + ".exe").ToLowerInvariant();
        }
        catch { return ""; }
    }

    /// <summary>맨 앞 창의 화면 위치 (모르면 null)</summary>
    public static Rectangle? FgRect()
    {
        try
        {
            var h = GetForegroundWindow();
            return h != 0 && GetWindowRect(h, out var r) ? Rectangle.FromLTRB(r.L, r.T, r.R, r.B) : null;
        }
        catch { return null; }
    }

    /// <summary>저수준 키보드 훅: 키마다 onKey(가상 키 코드, 눌림)를 부르고 키는 그대로 넘긴다.
    /// onKey 는 훅을 건 스레드에서 돈다 (다른 스레드로 오면 그 스레드의 SynchronizationContext 로 넘긴다).
    /// 훅 핸들을 돌려주고, 걸 수 없으면 0.</summary>
    public static nint HookKeys(Action<int, bool> onKey)
    {
        var ctx = SynchronizationContext.Current;
        int tid = Environment.CurrentManagedThreadId;
        nint h = 0;
        HookProc proc = (n, w, l) =>
        {
            if (n >= 0)
            {   // l → KBDLLHOOKSTRUCT (첫 칸이 vkCode); WM_KEYDOWN/WM_SYSKEYDOWN 이면 눌림
                int vk = Marshal.ReadInt32(l);
                bool down = w is 0x100 or 0x104;
                if (ctx != null && Environment.CurrentManagedThreadId != tid) ctx.Post(_ => onKey(vk, down), null);
                else try { onKey(vk, down); } catch { }
            }
            return CallNextHookEx(h, n, w, l);
        };
        try { h = SetWindowsHookEx(13, proc, Marshal.GetHINSTANCE(typeof(WinApi).Module), 0); }
        catch { return 0; }
        if (h != 0) lock (Hooks) Hooks[h] = proc;
        return h;
    }

    /// <summary>HookKeys 로 건 훅을 푼다</summary>
    public static void Unhook(nint h)
    {
        if (h == 0) return;
        try { UnhookWindowsHookEx(h); } catch { }
        lock (Hooks) Hooks.Remove(h);
    }
}
