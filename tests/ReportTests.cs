/*
 * Reports, statistics and the update check against the stand-in server (stubs/report_server.py),
 * started per test on a free port with an empty folder and stopped after. ProblemSnap and Telemetry
 * keep their state in statics, so these tests share one collection with others that touch them.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Misazo;

/// <summary>대역 서버를 빈 폴더로 띄우고 끝나면 멈춘다</summary>
sealed class StandIn : IDisposable
{
    /// <summary>
    /// Each instance gets its own folder under the temp path. The server stores what it receives
    /// here, and the tests also put their outgoing report folder inside it, so Dispose removes both
    /// at once.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "standin_" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The tests hand these three endpoints to Updater.UseUrls. They then expect uploads to land
    /// under Dir, so the object must be built before any send it should receive.
    /// </summary>
    public readonly JsonObject Urls;
    readonly Process _p;

    public StandIn()
    {
        Directory.CreateDirectory(Dir);
        var d = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "stubs", "report_server.py"))) d = Path.GetDirectoryName(d.TrimEnd('/', '\\'))!;
        _p = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(d, "stubs", "report_server.py")}\" 0 \"{Dir}\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        _p.ErrorDataReceived += (_, _) => { };   // 요청 기록은 버린다
        // Reading stderr asynchronously keeps its pipe from filling up, which would otherwise
        // stall the child process once its request records pile up.
        _p.BeginErrorReadLine();
        // ReadLine blocks until the process prints its port, so the constructor returns only after
        // that first output line exists.
        var b = "http://127.0.0.1:" + _p.StandardOutput.ReadLine() + "/v1/";
        Urls = new JsonObject { ["telemetry_url"] = b + "stats", ["snap_url"] = b + "snap", ["update_url"] = b + "latest" };
    }

    /// <summary>서버가 sub 폴더에 무엇이든 받을 때까지(15초까지) 기다린다</summary>
    public string[] Got(string sub, string pattern)
    {
        var d = Path.Combine(Dir, sub);
        // Polls every 100 ms, up to 150 rounds, and stops early once the folder has a match. A
        // folder that never appears yields an empty array, so Assert.Single fails instead of
        // throwing.
        for (int i = 0; i < 150 && !(Directory.Exists(d) && Directory.GetFiles(d, pattern).Length > 0); i++) Thread.Sleep(100);
        return Directory.Exists(d) ? Directory.GetFiles(d, pattern) : [];
    }

    /// <summary>아무도 듣지 않는 포트의 주소</summary>
    public static string Closed()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 gets a free port from the system, and stopping right away leaves nothing
        // listening there. Requests to the returned address are then expected to fail to connect.
        l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return $"http://127.0.0.1:{p}/v1/x";
    }

    public void Dispose()
    {
        // Kill and delete failures are swallowed, so Dispose still finishes when the process has
        // already exited or a file is still held.
        try { _p.Kill(); _p.WaitForExit(); } catch { }
        try { Directory.Delete(Dir, true); } catch { }
    }
}

[Collection("statics")]
public class ReportTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so these are the URLs from before that test.
    /// Dispose puts them back after UseUrls has changed them.
    /// </summary>
    readonly string _tu = Telemetry.Url, _su = ProblemSnap.Url, _uu = Updater.Url;

    public void Dispose()
    {
        Telemetry.Url = _tu; ProblemSnap.Url = _su; Updater.Url = _uu;
        // Resetting the ProblemSnap hooks keeps a later test from feeding this test's sender or
        // ring.
        ProblemSnap.Cfg = () => null; ProblemSnap.Out = (_, _, _) => { }; ProblemSnap.Ring = new();
    }

    /// <summary>
    /// 4 × 3 pixels × 3 channels = 36 bytes, all set to v. The frames therefore differ only by that
    /// byte.
    /// </summary>
    static RgbImage Img(byte v) => new(4, 3, Enumerable.Repeat(v, 36).ToArray());

    [Fact]
    public void TriggeredReportArrivesWithTheFramesOfItsWindow()
    {
        using var srv = new StandIn();
        Updater.UseUrls(srv.Urls);
        const double T = 1_700_000_000;
        var cfg = new JsonObject { ["snap_send"] = true, ["job"] = "도사", ["iid"] = "i1" };
        var sender = new SnapSender(Path.Combine(srv.Dir, "out"), () => cfg, Updater.AppVersion);
        ProblemSnap.ResetForTest();
        ProblemSnap.Cfg = () => cfg; ProblemSnap.Now = () => T; ProblemSnap.GameOk = () => true;
        ProblemSnap.Context = null; ProblemSnap.Out = sender.Enqueue; ProblemSnap.Ring = new();
        ProblemSnap.Ring.Frame(T - 4.5, Img(1));   // 구간(T-4 ~ T+1.5) 앞
        ProblemSnap.Ring.Frame(T - 3, Img(2));
        ProblemSnap.Ring.Frame(T - 1, Img(3));

        // Trigger records the event at T. Ticking at T + BuildDelay builds the zip from frames
        // between T-4 and T+1.5 and passes it to sender.Enqueue, which is meant to upload it.
        Assert.True(ProblemSnap.Trigger("nomsg", "백호의희원", T));
        ProblemSnap.Tick(T + ProblemSnap.BuildDelay);

        // Assert.Single on the polled listing also checks that exactly one report arrived.
        var zipPath = Assert.Single(srv.Got("snaps", "*.zip"));
        using var zip = new ZipArchive(File.OpenRead(zipPath));
        Assert.Equal(["frames/000.png", "frames/001.png"], zip.Entries.Select(e => e.FullName).Where(n => n.StartsWith("frames/")).OrderBy(n => n));
        var sum = JsonNode.Parse(new StreamReader(zip.GetEntry("summary.json")!.Open()).ReadToEnd())!;
        // Only the frames at T-3 and T-1 fall inside the window. They are numbered from 000 in
        // time order, so T-3 becomes 000 and T-1 becomes 001.
        Assert.Equal([T - 3, T - 1], sum["frames"]!.AsArray().Select(f => (double)f!["t"]!));
        // The server writes the request headers as JSON beside the zip under the same name. Kind
        // and skill come from Trigger, and job and iid come from cfg.
        var hdr = JsonNode.Parse(File.ReadAllText(Path.ChangeExtension(zipPath, ".json")))!;
        Assert.Equal(("nomsg", "백호의희원", "도사", "i1"),
            ((string)hdr["x-bh-kind"]!, (string)hdr["x-bh-skill"]!, (string)hdr["x-bh-job"]!, (string)hdr["x-bh-iid"]!));
    }

    /// <summary>
    /// An empty ring with kind "manual" still gives a real zip. This lets the server's acceptance
    /// be tested apart from frame content.
    /// </summary>
    static byte[] SmallZip(JsonObject cfg) =>
        SnapBundle.Build(new SnapRing(), "manual", null, 0, 0, 1, cfg, new SnapBundle.Ctx("전사", "", 0, 0, 0, new()));

    [Fact]
    public void RetrySendsLeftOverReportOnceTheServerAnswers()
    {
        using var srv = new StandIn();
        var cfg = new JsonObject { ["snap_send"] = true };
        var dir = Directory.CreateDirectory(Path.Combine(srv.Dir, "out")).FullName;
        var sender = new SnapSender(dir, () => cfg, Updater.AppVersion);
        var left = Path.Combine(dir, "100_manual.zip");
        File.WriteAllBytes(left, SmallZip(cfg));

        ProblemSnap.Url = StandIn.Closed();
        // With nobody listening, Retry counts 0 sent. The leftover file stays for a later attempt.
        Assert.Equal(0, sender.Retry());
        Assert.True(File.Exists(left));             // 못 보내면 남겨 둔다
        Updater.UseUrls(srv.Urls);
        // Once the URLs point at the live server, the same leftover is counted as 1 sent and
        // removed.
        Assert.Equal(1, sender.Retry());
        Assert.False(File.Exists(left));
        var got = Assert.Single(srv.Got("snaps", "*.json"));
        Assert.Equal("manual", (string)JsonNode.Parse(File.ReadAllText(got))!["x-bh-kind"]!);
    }

    [Fact]
    public void RefusedOrSwitchedOffReportIsDeleted()
    {
        using var srv = new StandIn();
        Updater.UseUrls(srv.Urls);
        var cfg = new JsonObject { ["snap_send"] = true };
        var dir = Directory.CreateDirectory(Path.Combine(srv.Dir, "out")).FullName;
        var sender = new SnapSender(dir, () => cfg, Updater.AppVersion);

        var bad = Path.Combine(dir, "100_manual.zip");
        File.WriteAllBytes(bad, [1, 2, 3]);          // zip 이 아니라 서버가 400
        // Unlike a connection failure, a refused upload is not kept: Send returns false and
        // deletes the file.
        Assert.False(sender.Send(bad));
        Assert.False(File.Exists(bad));

        cfg["snap_send"] = false;
        var off = Path.Combine(dir, "101_manual.zip");
        File.WriteAllBytes(off, SmallZip(cfg));
        // With snap_send false, the file is also deleted. The missing snaps folder checked below
        // shows that no request reached the server.
        Assert.False(sender.Send(off));
        Assert.False(File.Exists(off));
        Assert.False(Directory.Exists(Path.Combine(srv.Dir, "snaps")));   // 서버는 아무것도 받지 않았다
    }

    [Fact]
    public void FailedStatsPostKeepsThemForTheNextSend()
    {
        using var srv = new StandIn();
        var cfg = new JsonObject { ["telemetry"] = true, ["iid"] = "i1" };
        // Stats and Events are shared statics, so they are cleared under the same lock the reads
        // below take.
        lock (Telemetry.Lock) { Telemetry.Stats.Clear(); Telemetry.Events.Clear(); }
        Telemetry.Count("진백호령", "press");

        Telemetry.Url = StandIn.Closed();
        Assert.False(Telemetry.Send(cfg, 2));
        lock (Telemetry.Lock) Assert.Equal(1, Telemetry.Stats[("진백호령", "press")]);
        // The failed send kept the count at 1, so this second press makes 2. The successful send
        // must then post 2 and empty Stats.
        Telemetry.Count("진백호령", "press");
        Updater.UseUrls(srv.Urls);
        Assert.True(Telemetry.Send(cfg));
        lock (Telemetry.Lock) Assert.Empty(Telemetry.Stats);

        var body = JsonNode.Parse(File.ReadAllText(Assert.Single(srv.Got("stats", "*.json"))))!;
        var row = Assert.Single(body["stats"]!.AsArray())!;
        // Each stats row is an array of name, kind and count.
        Assert.Equal(("진백호령", "press", 2), ((string)row[0]!, (string)row[1]!, (int)row[2]!));
    }

    /// <summary>서버 폴더에 새 버전을 두고, 돌고 있는 프로그램 대신 쓸 파일로 Check 를 부른다</summary>
    sealed class Upd(StandIn srv)
    {
        /// <summary>
        /// Exe is the file that Check is asked to replace. Served is where the server offers the
        /// new program, next to version.txt in the same update folder.
        /// </summary>
        public readonly string Exe = Path.Combine(srv.Dir, "CoolBar.exe");
        public readonly string Served = Path.Combine(srv.Dir, "update", "CoolBar.exe");
        public readonly List<string> Asked = [], Log = [];
        public int Restarts;

        public void Offer(string ver) { Directory.CreateDirectory(Path.GetDirectoryName(Served)!); File.WriteAllText(Path.Combine(srv.Dir, "update", "version.txt"), ver); }
        /// <summary>
        /// The prompt callback records each version it is asked about and answers with yes. Log
        /// collects messages, and the restart callback only counts calls.
        /// </summary>
        public bool Run(bool yes, JsonObject? cfg = null, string? exe = null) =>
            Updater.Check(cfg ?? new(), exe ?? Exe, v => { Asked.Add(v); return yes; }, Log.Add, () => Restarts++);
    }

    [Fact]
    public void UpdateIsOfferedOnlyWhenNewerAndDecliningDownloadsNothing()
    {
        using var srv = new StandIn();
        Updater.UseUrls(srv.Urls);
        var u = new Upd(srv);
        File.WriteAllText(u.Exe, "MZ old");

        u.Offer(Updater.AppVersion);
        // Offering the running version itself is no update, so Check returns false.
        Assert.False(u.Run(true));
        u.Offer("1.0.10");
        Assert.False(u.Run(true, new JsonObject { ["update_check"] = false }));
        // Neither the equal version nor update_check set to false led to a prompt.
        Assert.Empty(u.Asked);

        // 서버에 프로그램 파일이 없으니 받으러 가면 실패가 기록된다
        Assert.False(u.Run(false));
        // Declining still shows the prompt once. The empty log shows that no download was
        // attempted, so nothing failed.
        Assert.Equal(["1.0.10"], u.Asked);
        Assert.Empty(u.Log);
        Assert.Equal("MZ old", File.ReadAllText(u.Exe));
    }

    [Fact]
    public void UpdateReplacesTheProgramOrLogsWhyNot()
    {
        using var srv = new StandIn();
        Updater.UseUrls(srv.Urls);
        var u = new Upd(srv);
        File.WriteAllText(u.Exe, "MZ old");
        u.Offer("1.0.1");

        File.WriteAllText(u.Served, "<html>502</html>");   // 실행 파일이 아닌 것
        // The downloaded content is rejected. Check logs one failure and leaves the old program
        // unchanged.
        Assert.False(u.Run(true));
        Assert.StartsWith("업데이트 실패: ", Assert.Single(u.Log));
        Assert.Equal("MZ old", File.ReadAllText(u.Exe));

        File.WriteAllText(u.Served, "MZ new");
        Assert.True(u.Run(true));
        // On success the new content replaces Exe, the previous content is kept at Exe + ".old",
        // and the restart callback runs once.
        Assert.Equal(("MZ new", "MZ old", 1), (File.ReadAllText(u.Exe), File.ReadAllText(u.Exe + ".old"), u.Restarts));

        // The target sits in a folder that does not exist, so the replacement step fails. It is
        // logged under a different prefix than a bad download.
        Assert.False(u.Run(true, exe: Path.Combine(srv.Dir, "gone", "CoolBar.exe")));
        Assert.StartsWith("업데이트 교체 실패: ", u.Log.Last());
        // The restart count stays at 1 because a failed replacement does not restart.
        Assert.Equal(1, u.Restarts);
    }
}
