/*
 * Problem snapshots: a log line triggers one, its quota rules admit or refuse it, and Tick hands on
 * the zip that SnapBundle.Build makes of the ring's window. Also the body Telemetry sends.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Misazo;

public sealed class SnapTests : IDisposable
{
    const double T0 = 1_800_000_000;    // 정각 (한국 시각 17시)
    readonly JsonObject _cfg = new() { ["snap_send"] = true, ["job"] = "도사", ["iid"] = "i1" };
    /// <summary>
    /// Out collects each zip with its kind and skill instead of uploading it.
    /// </summary>
    readonly List<(byte[] Zip, string Kind, string Skill)> _out = [];

    public SnapTests()
    {
        ProblemSnap.ResetForTest();
        ProblemSnap.Cfg = () => _cfg;
        ProblemSnap.Out = (z, k, s) => _out.Add((z, k, s));
        ProblemSnap.Ring = new SnapRing();
        ProblemSnap.Now = () => T0;
        // A last chat key at negative infinity means no recent chat press. The chat-overlap rule
        // in Allowed then never refuses here.
        ProblemSnap.LastChatKey = () => double.NegativeInfinity;
    }

    public void Dispose()
    {
        ProblemSnap.ResetForTest();
        ProblemSnap.Cfg = () => null;
        ProblemSnap.Out = (_, _, _) => { };
        // Restores Now to wall-clock Unix seconds, with millisecond precision.
        ProblemSnap.Now = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
    }

    static string Text(ZipArchive z, string name) => new StreamReader(z.GetEntry(name)!.Open()).ReadToEnd();

    [Fact]
    public void LogLineTriggersSnapAndTickSendsZip()
    {
        var ring = ProblemSnap.Ring;
        var chat = Pics.Chat(("ok", null));
        ring.Frame(T0 - 2, chat);
        ring.Frame(T0 - 1, chat);                       // 같은 화면은 그림 없이 적는다
        ring.Line(T0 - 1, chat, "ok", new() { ["ok"] = 1.0 }, "");
        ring.Log(T0, "\"  → 돌진 글이 안 떠서 무시\"");
        Telemetry.Note("  → 돌진 글이 안 떠서 무시");
        // After the note of the same text as the log line, the nomsg count for the day in _cfg is
        // 1.
        Assert.Equal(1, Settings.Num(_cfg["snap_cnt"]!["kinds"]!["nomsg"]));
        ProblemSnap.Tick(T0 + 1);
        // At T0+1 the capture window is still open, so Tick builds nothing yet.
        Assert.Empty(_out);                            // 구간이 끝날 때까지 기다린다
        ProblemSnap.Tick(T0 + ProblemSnap.BuildDelay);
        var (zip, kind, skill) = Assert.Single(_out);
        Assert.Equal(("nomsg", "돌진"), (kind, skill));
        using var z = new ZipArchive(new MemoryStream(zip));
        // Ordinal sorting keeps the expected entry order independent of culture.
        Assert.Equal(new[] { "frames/000.png", "lines/000_ok.png", "log.txt", "summary.json" }, z.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
        var sum = JsonNode.Parse(Text(z, "summary.json"))!;
        Assert.Equal("nomsg", sum["kind"]!.GetValue<string>());
        Assert.Equal("도사", sum["ctx"]!["Job"]!.GetValue<string>());
        Assert.Equal(new[] { "frames/000.png", null }, sum["frames"]!.AsArray().Select(f => f!["file"]?.GetValue<string>()));
        Assert.Contains("글이 안 떠서 무시", Text(z, "log.txt"));
        var ms = new MemoryStream();
        z.GetEntry("frames/000.png")!.Open().CopyTo(ms);
        using var png = new Bitmap(ms);
        // The stored PNG keeps the chat picture's full size.
        Assert.Equal((chat.Width, chat.Height), (png.Width, png.Height));
    }

    [Fact]
    public void QuotaRules()
    {
        Assert.True(ProblemSnap.Allowed("nomsg", "돌진", T0, _cfg));
        Assert.False(ProblemSnap.Allowed("nomsg", "돌진", T0, new JsonObject { ["snap_send"] = false }));
        ProblemSnap.LastChatKey = () => T0 - 10;       // 채팅과 겹치면 안 찍는다
        // A chat key at T0-10 counts as overlapping, so the same request is refused.
        Assert.False(ProblemSnap.Allowed("nomsg", "돌진", T0, _cfg));
        ProblemSnap.LastChatKey = () => double.NegativeInfinity;
        Assert.True(ProblemSnap.Trigger("nomsg", "돌진", T0));
        // Within 120 s the same kind is refused even for another skill. A different kind at the
        // same moment is accepted.
        Assert.False(ProblemSnap.Trigger("nomsg", "일격", T0 + 60));   // 같은 종류 120초
        Assert.True(ProblemSnap.Trigger("revert", "돌진", T0 + 60));
        // 경험치 종류는 하루 한도 6을 같이 쓴다
        for (int i = 0; i < 6; i++) Assert.True(ProblemSnap.Trigger(i % 2 == 0 ? "exp_drop" : "exp_bad", null, T0 + 200 + i * 130));
        // The six exp triggers alternate exp_drop and exp_bad, 130 s apart, and fill the shared
        // daily limit of 6. A seventh exp kind is refused, while resync below still passes.
        Assert.False(ProblemSnap.Trigger("exp_spent", null, T0 + 1200));
        Assert.True(ProblemSnap.Trigger("resync", "돌진", T0 + 1200));
        Assert.True(ProblemSnap.Trigger("restart", "돌진", T0 + 1300));
        // 한 시간에 10개가 차면 다음 시간까지 못 찍는다
        Assert.False(ProblemSnap.Allowed("ok_flood", "돌진", T0 + 1400, _cfg));
        // The accepted triggers are nomsg, revert, six exp, resync and restart, 10 in all, which
        // is the hourly cap. At T0+1400 the request is refused; at T0+3600 the next hour has begun
        // and it is allowed.
        Assert.True(ProblemSnap.Allowed("ok_flood", "돌진", T0 + 3600, _cfg));
    }

    [Fact]
    public void TelemetryBody()
    {
        var cfg = new JsonObject { ["iid"] = "i1", ["job"] = "도사", ["scan_ms"] = 40, ["tentative"] = false };
        // Key order is fixed. Only known cfg keys are copied, and resync appears as true though
        // the input lacks it. Each stats entry becomes a name, kind, count array.
        Assert.Equal($$"""{"iid":"i1","v":"{{Updater.AppVersion}}","job":"도사","cfg":{"scan_ms":40,"tentative":false,"resync":true},"stats":[["돌진","ok",3]],"events":[{"kind":"error"}]}""",
            Telemetry.Body(cfg, new() { [("돌진", "ok")] = 3 }, [new() { ["kind"] = "error" }]));
        var empty = JsonNode.Parse(Telemetry.Body(new JsonObject(), [], []))!;
        // With an empty config, iid becomes an empty string and job falls back to 전사.
        Assert.Equal(("", "전사"), (empty["iid"]!.GetValue<string>(), empty["job"]!.GetValue<string>()));
    }
}
