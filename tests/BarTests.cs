/*
 * The bar as the program runs it: a BarForm on Settings loaded from a temporary config.json, keys
 * from xdotool through the user32 stand-in's hook, and the game's chat, mana and experience shown
 * as pictures in a borderless window at a known place for the bar's own screen grabs. Covers the
 * key path and KeyCapture, the chat scan, GameOk, the mana formula from the read mana, and hunts
 * (auto start, ■, the hunt key, idle end, hunt_log), and the bar's log lines in problem reports and
 * statistics. Needs an X display.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Misazo;

/// <summary>바 하나와 그림 창 하나를 띄우고 닫는 바탕</summary>
public abstract class BarTest : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "bartest_" + Guid.NewGuid().ToString("N"));
    protected string Cfg => Path.Combine(_dir, "config.json");
    internal BarForm Bar = null!;
    protected Settings S = null!;
    Form? _stage;

    /// <summary>첫 실행 질문·업데이트·통계·패널 읽기 없이 바를 띄운다</summary>
    protected void Start(string json = "")
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Cfg, """{"tele_asked":true,"snap_asked":true,"update_check":false,"telemetry":false,"panel_read":false,"game_only":false""" + json + "}");
        S = Settings.Load(Cfg);
        Bar = new BarForm(S);
        Bar.Show();
    }

    public void Dispose()
    {
        _stage?.Dispose();
        if (Bar != null) { Bar.Close(); Bar.Dispose(); }
        // 바가 ProblemSnap 에 건 것을 풀어 둔다 (다음 시험이 같은 정적 상태를 쓴다)
        ProblemSnap.Context = null; ProblemSnap.Cfg = () => null; ProblemSnap.Out = (_, _, _) => { }; ProblemSnap.GameOk = () => true;
        ProblemSnap.Now = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>UI 를 돌리며 조건을 기다린다 (못 채우면 false)</summary>
    protected static bool Pump(Func<bool> until, int ms = 5000)
    {
        for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < ms; Thread.Sleep(10))
        {
            Application.DoEvents();
            if (until()) return true;
        }
        return false;
    }

    protected static void Xdo(string args) => Process.Start("xdotool", args).WaitForExit();

    /// <summary>게임 대신: 그림을 화면 (100, 420) 에 띄우고 그 영역 [x0, y0, x1, y1] 을 돌려준다</summary>
    protected JsonArray Show(RgbImage img)
    {
        _stage ??= new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, ShowInTaskbar = false };
        var old = _stage.BackgroundImage;
        _stage.BackgroundImage = new Bitmap(new MemoryStream(SnapBundle.Png(img)));
        _stage.Bounds = new Rectangle(100, 420, img.Width, img.Height);
        _stage.Show();
        _stage.Refresh();
        old?.Dispose();
        return new JsonArray(100, 420, 100 + img.Width, 420 + img.Height);
    }

    protected bool Logged(string start) => Bar.Ring.Any(l => l.Item2.StartsWith(start));
    protected Skill Sk(string n) => Bar.Eng.Skills.Single(s => s.N == n);
    protected JsonArray? HuntLog() => JsonNode.Parse(File.ReadAllText(Cfg))!["hunt_log"] as JsonArray;
}

public class BarTests : BarTest
{
    [Fact]
    public void KeyGoesToEngineOrToKeyCapture()
    {
        Start();
        Xdo("key 3");
        Assert.True(Pump(() => Sk("돌진").Until > Bar.Eng.Now()));
        // 설정 창이 키를 기다리면: 조합키 홀로는 기다렸다가 조합 이름 하나만, 엔진에는 가지 않는다
        var got = new List<string>();
        Bar.KeyCapture = got.Add;
        Xdo("keydown ctrl");
        Xdo("key q");
        Xdo("keyup ctrl");
        Assert.True(Pump(() => got.Count > 0));
        Assert.Equal(["Ctrl+Q"], got);
        Assert.False(Bar.Eng.LastPress.ContainsKey("Q"));
        // 받은 뒤로는 다시 엔진에
        Xdo("key 2");
        Assert.True(Pump(() => Sk("일격").Until > Bar.Eng.Now()));
        Assert.Single(got);
    }

    [Fact]
    public void BarLogLinesReachReportsAndStatistics()
    {
        Start(""","exp_on":true,"snap_send":true""");
        S.Raw["exp_region"] = Show(Pics.Green("3,500,000,000"));
        Assert.True(Pump(() => Bar.Exp.Cur == 3_500_000_000));
        Show(Pics.Green("300,000,000"));
        Assert.True(Pump(() => Logged("경험치 숫자가 떨어짐")));
        Assert.Equal(1, Settings.Num(S.Raw["snap_cnt"]!["kinds"]!["exp"]));
        // 설정 창의 오류 줄은 통계의 오류 사건 하나로
        lock (Telemetry.Lock) Telemetry.Events.Clear();
        Bar.Log("설정창 갱신 오류: x");
        lock (Telemetry.Lock) Assert.Single(Telemetry.Events, e => e["data"] is "설정창 갱신 오류: x");
    }

    [Fact]
    public void ChatRegionGrabReachesEngine()
    {
        Start();
        S.Region = [.. Show(Pics.Chat(("ok", null), ("ok", null))).Select(x => (int)x!)];
        Assert.True(Pump(() => Bar.Eng.Count == 2));
        // 채팅이 한 줄 올라가고 맨 아래에 새 줄
        Show(Pics.Chat(("ok", null), ("miss", null)));
        Assert.True(Pump(() => Logged("메시지 감지")));
    }

    [Fact]
    public void GameOkFollowsGameOnlyAndForegroundProgram()
    {
        Start();
        Show(Pics.Chat());
        Xdo("mousemove 110 425");
        var me = Process.GetCurrentProcess().ProcessName.ToLowerInvariant() + ".exe";
        Assert.True(Pump(() => WinApi.FgExe() == me));
        Assert.True(Bar.Eng.GameOk());
        S.Raw["game_only"] = true;
        Assert.False(Bar.Eng.GameOk());          // 게임(msw.exe)이 맨 앞이 아님
        S.Raw["game_exe"] = new JsonArray("msw.exe", me);
        Assert.True(Bar.Eng.GameOk());
    }

    [Fact]
    public void ReadManaSetsManaFormulaCooldown()
    {
        Start(""","job":"도사","yong":2""");
        S.Raw["mana_region"] = Show(Pics.Green("1,200,000"));
        Assert.True(Pump(() => Bar.Eng.ManaAt(Bar.Eng.Now()) == 1_200_000));
        // 누르는 순간 읽은 마력 120만 × 0.42 × (1 - 15%)
        Xdo("key 1");
        Assert.True(Pump(() => Sk("백호의희원").Until > 0));
        Assert.Equal(1_200_000, Bar.Eng.ManaKey?.V);
        Assert.Equal(42.8, Sk("백호의희원").Cd);
        Assert.False(Bar.ManaSnapped);
    }

    [Fact]
    public void ExpRiseStartsHuntAndStopWritesHuntLog()
    {
        Start(""","exp_on":true""");
        S.Raw["exp_region"] = Show(Pics.Green("1,000,000,000"));
        Assert.True(Pump(() => Bar.Exp.Cur == 1_000_000_000));
        Assert.Null(Bar.Exp.HuntNow);
        Show(Pics.Green("1,010,000,000"));
        Assert.True(Pump(() => Bar.Exp.HuntNow != null));
        Assert.Equal(10_000_000, Bar.Exp.HuntNow!.Gained);
        Assert.True(Logged("사냥 자동 시작"));
        // 경험치 줄 왼쪽 끝의 ■ 를 누른다
        var p = Bar.PointToScreen(new Point(12, Bar.ClientSize.Height - 10));
        Xdo($"mousemove {p.X} {p.Y} click 1");
        Assert.True(Pump(() => Bar.Exp.HuntNow == null));
        Assert.Equal(10_000_000, Settings.Num(Assert.Single(HuntLog()!)!["gained"]));
    }

    [Fact]
    public void AutoStartNeedsHuntAutoAndIdleEndsHunt()
    {
        Start(""","exp_on":true,"hunt_auto":false""");
        double off = 0;
        var clock = Bar.Eng.Now;
        Bar.Eng.Now = () => clock() + off;
        S.Raw["exp_region"] = Show(Pics.Green("1,000,000,000"));
        Assert.True(Pump(() => Bar.Exp.Cur == 1_000_000_000));
        Show(Pics.Green("1,010,000,000"));
        Assert.True(Pump(() => Bar.Exp.Cur == 1_010_000_000));
        Assert.Null(Bar.Exp.HuntNow);
        S.Raw["hunt_auto"] = true;
        Show(Pics.Green("1,020,000,000"));
        Assert.True(Pump(() => Bar.Exp.HuntNow != null));
        // 경험치가 ExpTracker.Idle 초 동안 오르지 않으면 마지막으로 오른 때에 끝난다
        off = ExpTracker.Idle;
        Assert.True(Pump(() => Bar.Exp.HuntNow == null));
        Assert.True(Logged("쉬는 시간이 길어 사냥 끝"));
        var h = Assert.Single(HuntLog()!)!;
        Assert.Equal((10_000_000.0, 0.0), (Settings.Num(h["gained"]), Settings.Num(h["active"])));
    }

    [Fact]
    public void HuntKeyStartsAndStopsHuntOnlyWithExpOn()
    {
        Start(""","hunt_hk":"f5","exp_on":false""");
        Xdo("key F5 3");
        Assert.True(Pump(() => Sk("돌진").Until > 0));
        Assert.Null(Bar.Exp.HuntNow);
        S.Raw["exp_on"] = true;
        Xdo("key F5");
        Assert.True(Pump(() => Bar.Exp.HuntNow != null));
        Xdo("key F5");
        Assert.True(Pump(() => Bar.Exp.HuntNow == null));
        Assert.True(Logged("사냥 시작") && Logged("사냥 끝"));
        Assert.Single(HuntLog()!);
    }
}
