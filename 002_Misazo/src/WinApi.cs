/*
 * Windows calls the engine and the bar need beyond KeyNames and ScreenGrab: the program in front.
 * FgExe names the executable of the foreground window, lower-case, or "" when it can't be had.
 */
namespace Misazo;

using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>user32 호출 (맨 앞 창)</summary>
public static class WinApi
{
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);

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
}
