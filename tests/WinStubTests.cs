/*
 * The Windows calls of the library on this machine's X server (through the user32/gdi32 stand-in): the program
 * in front, the screen grab of its top-left part, and the keys (hook and held modifiers). Keys come from xdotool.
 * Skipped where there is no X display.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows.Forms;
using Misazo;

public class WinStubTests
{
    static void Xdo(string args) => Process.Start("xdotool", args).WaitForExit();

    static void Pump(int ms)
    {
        for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < ms;) { Application.DoEvents(); Thread.Sleep(5); }
    }

    [Fact]
    public void ForegroundWindowAndGrab()
    {
        if (Environment.GetEnvironmentVariable("DISPLAY") is null) return;
        using var f = new Form { StartPosition = FormStartPosition.Manual, FormBorderStyle = FormBorderStyle.None,
            Bounds = new Rectangle(300, 200, 120, 80), BackColor = Color.FromArgb(10, 200, 30) };
        f.Controls.Add(new Panel { Bounds = new Rectangle(0, 0, 40, 30), BackColor = Color.Blue });
        f.Show();
        Xdo("mousemove 350 250");                         // 창 관리자가 없으면 포인터 아래 창이 앞 창
        Pump(300);
        Assert.Equal(Process.GetCurrentProcess().ProcessName.ToLowerInvariant() + ".exe", WinApi.FgExe());
        var r = WinApi.FgRect()!.Value;
        Assert.Equal(f.Bounds, r);
        using var g = new ScreenGrab();
        var img = g.Grab(r.X - 10, r.Y, r.X + 60, r.Y + 40);
        byte[] Px(int x, int y) => img.Data.Skip((y * img.Width + x) * 3).Take(3).ToArray();
        Assert.Equal(new byte[] { 0, 0, 255 }, Px(15, 5));       // 파란 판
        Assert.Equal(new byte[] { 10, 200, 30 }, Px(55, 35));    // 창 바탕
        Assert.NotEqual(Px(15, 5), Px(5, 5));                    // 창 왼쪽 바깥
    }

    [Fact]
    public void KeysHookAndHeld()
    {
        if (Environment.GetEnvironmentVariable("DISPLAY") is null) return;
        var got = new ConcurrentQueue<(int, bool)>();
        var h = WinApi.HookKeys((vk, down) => got.Enqueue((vk, down)));
        Assert.NotEqual(0, h);
        try
        {
            Xdo("keydown ctrl");
            Assert.Contains("Ctrl", KeyNames.HeldMods());
            Xdo("keyup ctrl key a");
            Assert.DoesNotContain("Ctrl", KeyNames.HeldMods());
            Pump(300);
            Assert.Equal([(0xA2, true), (0xA2, false), (0x41, true), (0x41, false)], got.ToArray());
        }
        finally { WinApi.Unhook(h); }
    }
}
