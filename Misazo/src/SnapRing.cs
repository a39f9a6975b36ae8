/*
 * Keeps time-windowed buffers of screens, text-line crops, experience-bar images and log lines,
 * writes problem archives to disk and posts them, and turns log messages into per-skill counters
 * for a stats upload. SnapRing is filled by capture code and read back by time range, and each add
 * trims under one lock. SnapSender treats the zip on disk as the only copy. Enqueue writes it and
 * posts it on a pool thread, and Retry later resends whatever is left. An in-flight set stops two
 * threads from sending one path. Telemetry counts matches and capped events, and Send drains them,
 * posts them as JSON and merges them back on failure.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Drawing = System.Drawing;

namespace Misazo;

/// <summary>사용자 제보용 진단 링 + 보내기 + 재전송.</summary>
public sealed class SnapRing
{
    /// <summary>
    /// Windows are in seconds, measured against the timestamp given to each add call, not the wall
    /// clock.
    /// </summary>
    readonly double _frameSec, _expSec, _lineSec, _logSec, _logLongSec;
    /// <summary>
    /// Caps apply to summed pixel bytes, and frames stored without an image count nothing.
    /// </summary>
    readonly long _lineBytesMax, _frameBytesMax;

    /// <summary>
    /// Hash is kept for every frame, but Img is null when the screen equals the previous one. The
    /// first entry always holds an image, because the first frame stores one and both trimming
    /// paths preserve that.
    /// </summary>
    readonly List<(double T, RgbImage? Img, ulong Hash)> _frames = new();
    readonly List<(double T, RgbImage Img, long? Value)> _exps = new();
    readonly List<(double T, RgbImage Img, string Kind, Dictionary<string, double> Scores, string NameMatch)> _lines = new();
    readonly List<(double T, string Json, bool KeepLong)> _logs = new();
    readonly object _lock = new();
    /// <summary>
    /// _hasLast keeps the very first frame from matching the initial hash value.
    /// </summary>
    ulong _lastHash; bool _hasLast;
    /// <summary>
    /// Running byte totals are updated on every add and drop, so caps are checked without
    /// rescanning.
    /// </summary>
    long _lineBytes, _frameBytes;

    public SnapRing(double frameSec = 5, double expSec = 6, double lineSec = 90,
                    double logSec = 10, double logLongSec = 90,
                    long lineBytesMax = 1_500_000,
                    long frameBytesMax = 3_000_000)
    { _frameSec = frameSec; _expSec = expSec; _lineSec = lineSec; _logSec = logSec; _logLongSec = logLongSec; _lineBytesMax = lineBytesMax; _frameBytesMax = frameBytesMax; }

    /// <summary>
    /// Clones the pixel buffer so stored images stay fixed when the caller reuses its own.
    /// </summary>
    static RgbImage Copy(RgbImage img) => new(img.Width, img.Height, (byte[])img.Data.Clone());

    public void Frame(double t, RgbImage img)
    {
        // Hashing outside the lock keeps the full pass over the pixels from blocking readers.
        var h = Hash(img);
        lock (_lock)
        {
            RgbImage? e = _hasLast && h == _lastHash ? null : Copy(img);
            _frames.Add((t, e, h));
            if (e != null) _frameBytes += e.Data.Length;
            _lastHash = h; _hasLast = true;
            while (_frames.Count > 1 && _frames[0].T < t - _frameSec) DropOldestFrame();
            // Example: frames A(image) B(null) C(null) D(image) are over the cap. FindIndex from 1
            // returns 3, A's bytes are subtracted and A..C are removed, so D heads the list with
            // an image. When no later frame holds an image, the loop stops and the cap can stay
            // exceeded.
            while (_frameBytes > _frameBytesMax)
            {
                // 같은 화면이 이어지면 이미지 없는 칸이 많아 앞의 한 칸만 지워서는 용량 상한이 안 먹힌다
                int i = _frames.FindIndex(1, x => x.Img != null);
                if (i < 0) break;
                for (int k = 0; k < i; k++) { var pi = _frames[k].Img; if (pi != null) _frameBytes -= pi.Data.Length; }
                _frames.RemoveRange(0, i);
            }
        }
    }

    /// <summary>
    /// Removes the head but keeps its image alive. If the next frame is a null repeat, the image
    /// moves onto it and its bytes stay counted; otherwise the bytes are subtracted.
    /// </summary>
    void DropOldestFrame()
    {
        var (_, oi, _) = _frames[0];
        _frames.RemoveAt(0);
        if (oi is null) return;
        if (_frames.Count > 0 && _frames[0].Img is null)
            _frames[0] = (_frames[0].T, oi, _frames[0].Hash);
        else
            _frameBytes -= oi.Data.Length;
    }

    /// <summary>
    /// Experience-bar images are trimmed by age only; they have no byte cap.
    /// </summary>
    public void ExpFrame(double t, RgbImage img, long? v)
    {
        var c = Copy(img);
        lock (_lock) { _exps.Add((t, c, v)); _exps.RemoveAll(x => x.T < t - _expSec); }
    }

    public void Line(double t, RgbImage crop, string kind, Dictionary<string, double> scores, string nameMatch)
    {
        var c = Copy(crop);
        lock (_lock)
        {
            // Scores is copied so later changes by the caller do not alter the stored entry.
            _lines.Add((t, c, kind, new(scores), nameMatch)); _lineBytes += c.Data.Length;
            while (_lines.Count > 0 && _lines[0].T < t - _lineSec) DropOldestLine();
            while (_lines.Count > 1 && _lineBytes > _lineBytesMax) DropOldestLine();
        }
    }

    /// <summary>
    /// Byte trimming stops at one remaining entry, so a single crop larger than the cap is still
    /// kept.
    /// </summary>
    void DropOldestLine() { _lineBytes -= _lines[0].Img.Data.Length; _lines.RemoveAt(0); }

    /// <summary>
    /// Each entry is aged against the newest timestamp using its own window, so a KeepLong entry
    /// outlives ordinary ones added at the same time.
    /// </summary>
    public void Log(double t, string json, bool keepLong = false)
    { lock (_lock) { _logs.Add((t, json, keepLong)); _logs.RemoveAll(x => x.T < t - (x.KeepLong ? _logLongSec : _logSec)); } }

    /// <summary>
    /// Bounds are inclusive. If the first hit is an imageless repeat, it borrows the latest image
    /// stored before t0, so the result starts with a viewable screen. Images are the stored
    /// instances, not copies.
    /// </summary>
    public List<(double, RgbImage?, ulong)> Frames(double t0, double t1)
    { lock (_lock) { var r = _frames.Where(x => x.T >= t0 && x.T <= t1).ToList(); if (r.Count > 0 && r[0].Img is null) { var p = _frames.LastOrDefault(x => x.T < t0 && x.Img != null); if (p.Img != null) r[0] = (r[0].T, p.Img, r[0].Hash); } return r; } }
    public List<(double, RgbImage, long?)> Exps(double t0, double t1) { lock (_lock) return _exps.Where(x => x.T >= t0 && x.T <= t1).ToList(); }
    public List<(double, RgbImage, string, Dictionary<string, double>, string)> Lines(double t0, double t1) { lock (_lock) return _lines.Where(x => x.T >= t0 && x.T <= t1).ToList(); }
    /// <summary>
    /// Sorted by time because adds are not required to arrive in timestamp order.
    /// </summary>
    public List<(double, string)> Logs(double t0, double t1) { lock (_lock) return _logs.Where(x => x.T >= t0 && x.T <= t1).OrderBy(x => x.T).Select(x => (x.T, x.Json)).ToList(); }

    /// <summary>
    /// Per-byte xor-then-multiply hash, seeded with the dimensions. Frame uses it only to spot
    /// repeats, so a collision would store a changed screen as a repeat.
    /// </summary>
    public static ulong Hash(RgbImage img)
    {
        ulong h = 1469598103934665603UL ^ (ulong)(img.Width * 7919 + img.Height);
        foreach (var b in img.Data) { h ^= b; h *= 1099511628211UL; }
        return h;
    }
}

/// <summary>보내기는 디스크에 쓴 파일(유닉스초_라벨.zip)을 정본으로. 실패 시 디스크에 남겨 재전송 때 다시 보낸다(_inflight 로 중복 전송 차단).</summary>
public sealed class SnapSender
{
    /// <summary>
    /// Archives whose last write is older than this are deleted by Retry instead of sent.
    /// </summary>
    public const double KeepSec = 72 * 3600.0;
    readonly string _dir;
    /// <summary>
    /// The config is read on every Send, so a settings change applies to files already queued.
    /// </summary>
    readonly Func<JsonObject?> _cfg;
    readonly string _ver;
    readonly HashSet<string> _inflight = new();
    readonly object _lock = new();

    public SnapSender(string outDir, Func<JsonObject?> cfg, string ver) { _dir = outDir; _cfg = cfg; _ver = ver; }

    /// <summary>
    /// Writes seconds_kind[_skill].zip, adding ~1, ~2 and so on when the name exists, then posts it
    /// on a pool thread. All failures are swallowed, and a written but unsent file stays for Retry.
    /// </summary>
    public void Enqueue(byte[] zip, string kind, string skill)
    {
        try
        {
            Directory.CreateDirectory(_dir);
            var baseName = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + "_" + kind;
            if (!string.IsNullOrEmpty(skill)) baseName += "_" + Sanitize(skill);
            var path = Path.Combine(_dir, baseName + ".zip");
            for (int i = 1; File.Exists(path); i++) path = Path.Combine(_dir, baseName + "~" + i + ".zip");
            File.WriteAllBytes(path, zip);
            ThreadPool.QueueUserWorkItem(_ => { try { Send(path); } catch { } });
        }
        catch { }
    }

    /// <summary>
    /// '~' is replaced too, because Parse cuts the name at the first '~' to drop the clash suffix.
    /// </summary>
    static string Sanitize(string s)
    {
        var inv = Path.GetInvalidFileNameChars();
        var cs = s.ToCharArray();
        for (int i = 0; i < cs.Length; i++) if (Array.IndexOf(inv, cs[i]) >= 0 || cs[i] == '~') cs[i] = '_';
        return new string(cs);
    }

    /// <summary>파일명에서 (라벨, 스킬). 알려진 라벨 중 가장 긴 것을 라벨로, 그 뒤 꼬리를 스킬로 본다.</summary>
    private static (string Kind, string? Skill) Parse(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        // The text before the first '_' is the timestamp and is skipped.
        string rest = name.IndexOf('_') is var i && i >= 0 ? name[(i + 1)..] : name;
        int cut = rest.IndexOf('~'); if (cut >= 0) rest = rest[..cut];
        string? kind = null;
        // Example: with known labels x and x_y, the rest x_y_Blade matches both, the longer x_y
        // wins and Blade becomes the skill. A skill containing '_' stays whole, since it is the
        // whole tail.
        foreach (var k in ProblemSnap.KindDayMax.Keys)
            if ((rest == k || rest.StartsWith(k + "_")) && (kind is null || k.Length > kind.Length)) kind = k;
        // With no known label, the entire rest becomes the label and there is no skill.
        if (kind is null) return (rest, null);
        return (kind, rest.Length > kind.Length ? rest[(kind.Length + 1)..] : null);
    }

    /// <summary>파일명 스템에서 라벨만.</summary>
    public static string KindOf(string path) => Parse(path).Kind;

    /// <summary>1회 시도(2xx→파일 삭제 후 성공, 429 외 4xx→영구 실패라 파일 삭제, 그 외 5xx·네트워크 실패면 파일 유지). 같은 경로를 여러 곳이 동시에 보내지 않도록 _inflight 로 묶는다.</summary>
    public bool Send(string path)
    {
        lock (_lock) { if (!_inflight.Add(path)) return false; } // 이미 누군가 보내는 중
        try
        {
            var (kind, skill) = Parse(path);
            var cfg = _cfg();
            // When sending is turned off, the file is deleted rather than kept, so Retry will not
            // send it later.
            if (!Settings.Bool(cfg ?? new JsonObject(), "snap_send", false)) { try { File.Delete(path); } catch { } return false; }
            var iid = cfg?["iid"]?.ToString() ?? "";
            var job = cfg?["job"]?.ToString() ?? "전사";
            var body = File.ReadAllBytes(path);
            // A new client is made per attempt. A timeout throws, the catch returns false and the
            // file stays.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var req = new HttpRequestMessage(HttpMethod.Post, ProblemSnap.Url)
            { Content = new ByteArrayContent(body) };
            req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            req.Headers.TryAddWithoutValidation("x-bh-app", "cooldown");
            req.Headers.TryAddWithoutValidation("x-bh-iid", iid);
            req.Headers.TryAddWithoutValidation("x-bh-kind", kind);
            // Job and skill are percent-encoded so non-ASCII names fit in a header value.
            req.Headers.TryAddWithoutValidation("x-bh-job", Uri.EscapeDataString(job));
            req.Headers.TryAddWithoutValidation("x-bh-ver", _ver);
            if (skill != null) req.Headers.TryAddWithoutValidation("x-bh-skill", Uri.EscapeDataString(skill));
            req.Headers.TryAddWithoutValidation("User-Agent", "misazo-cooldown/" + _ver);
            using var resp = http.Send(req);
            int sc = (int)resp.StatusCode;
            if (sc is >= 400 and < 500 && sc != 429) // 영구 실패(400/404/413 등) — 무기한 재시도하지 않고 파일을 지운다
            {
                try { File.Delete(path); }
                catch { }
                return false;
            }
            if (!resp.IsSuccessStatusCode) return false; // 5xx·429 등은 파일을 남겨 재시도
            // Deleting after a 2xx is what marks a report as delivered.
            File.Delete(path);
            return true;
        }
        catch { return false; }
        finally { lock (_lock) _inflight.Remove(path); }
    }

    /// <summary>잔여 제보를 다시 보낸다(72h 넘은 건은 버림).</summary>
    public int Retry()
    {
        int n = 0;
        try
        {
            if (!Directory.Exists(_dir)) return 0;
            // Ordinal name order sends files with older timestamps first.
            foreach (var f in Directory.GetFiles(_dir, "*.zip").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToList())
            {
                try
                {
                    // Age is judged by the file's write time, not by the timestamp in its name.
                    if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(f)).TotalSeconds > KeepSec)
                    {
                        File.Delete(f);
                        continue;
                    }
                    bool busy;
                    lock (_lock) busy = _inflight.Contains(f);
                    if (busy) continue; // 지금 Enqueue 쓰레드가 보내는 중 — 여기서 또 보내면 이중 전송
                    if (Send(f)) n++;
                }
                catch { }
            }
        }
        catch { }
        // Counts only files delivered in this pass.
        return n;
    }
}

/// <summary>스킬별 인식 통계와 오류 이벤트를 모아 보내는 진단.</summary>
public static class Telemetry
{
    /// <summary>
    /// Guards Stats and Events; direct readers must take it too.
    /// </summary>
    public static readonly object Lock = new();
    public static readonly Dictionary<(string, string), int> Stats = new();
    /// <summary>
    /// Every add path stops at 30 entries.
    /// </summary>
    public static readonly List<Dictionary<string, object>> Events = new();

    /// <summary>
    /// Tried in order. Group 1 is the skill name, and each listed key is incremented once per
    /// match.
    /// </summary>
    static readonly (Regex Pat, string[] Keys)[] Pats = {
        (new Regex("^키 \\S+ → (.+?) 사용 \\(버프"), new[] {"press", "buff"}),
        (new Regex("^키 \\S+ → (.+?) \\(쿨타임 \\d+초"), new[] {"press"}),
        (new Regex("^  → (.+?) 쿨타임 시작 \\(외웠습니다"), new[] {"ok"}),
        (new Regex("^  → (.+?) 쿨타임 시작 \\(글은 못 읽었지만"), new[] {"ok_flood"}),
        (new Regex("^  → (.+?) 실패!"), new[] {"fail"}),
        (new Regex("^  → (.+?) 못 씀 글 감지"), new[] {"notready"}),
        (new Regex("^  → (.+?) 글이 안 떠서 무시"), new[] {"nomsg"}),
        (new Regex("^  \\(임시 쿨타임 되돌림: (.+?)\\)"), new[] {"revert"}),
        (new Regex("^  → (.+?) 남은 쿨타임 \\d+초로 맞춤"), new[] {"resync"}),
        (new Regex("^  \\((.+?): 바는 쿨타임 중.*바가 틀려 새로 시작\\)"), new[] {"restart"}),
        (new Regex("^  → (.+?) 외웠습니다 글이 떴지만 이름 모양이 배운 것과 다름"), new[] {"unk_ok"}),
        (new Regex("^  (파력무참'극) 뒤 60초 동안 힐격 글이 한 번도 안 읽힘"), new[] {"gyeok0"}),
    };

    /// <summary>
    /// Drive-letter and UNC paths, up to whitespace or a quote, become a placeholder, and the
    /// result is cut to 300 characters.
    /// </summary>
    public static string Scrub(string s)
    {
        s = Regex.Replace(s, @"[A-Za-z]:[\\/][^\s'""]*", "<경로>");
        s = Regex.Replace(s, @"\\\\[^\s'""]+", "<경로>");
        return s.Length > 300 ? s[..300] : s;
    }

    static readonly string[] ErrPrefix = {"업데이트 실패", "업데이트 교체 실패", "설정창 갱신 오류",
        "마력 영역 읽기 오류", "빠른 화면 읽기 못 씀", "단축키 불러오기: 글자 인식 사용 못 함", "게임 패널 못 읽음"};

    public static void Note(string msg)
    {
        try
        {
            // Every message goes to ProblemSnap.Note first, whether it matches or not.
            ProblemSnap.Note(msg);
            foreach (var (pat, keys) in Pats)
            {
                var m = pat.Match(msg);
                if (!m.Success) continue;
                // Skill names are cut to 30 characters so stat keys stay bounded.
                var skill = m.Groups[1].Value; if (skill.Length > 30) skill = skill[..30];
                lock (Lock) foreach (var k in keys) Stats[(skill, k)] = Stats.GetValueOrDefault((skill, k)) + 1;
                // First match wins, and a matched message is never checked against the error
                // prefixes.
                return;
            }
            // Once 30 events exist, further error messages are dropped silently.
            if (ErrPrefix.Any(msg.StartsWith))
                lock (Lock) { if (Events.Count < 30) Events.Add(new Dictionary<string, object> { ["kind"] = "error", ["data"] = Scrub(msg) }); }
        }
        catch { }
    }

    public static void Count(string skill, string kind)
    { lock (Lock) Stats[(skill, kind)] = Stats.GetValueOrDefault((skill, kind)) + 1; }

    public static void Event(string kind, Dictionary<string, object> data)
    { lock (Lock) if (Events.Count < 30) Events.Add(new Dictionary<string, object> { ["kind"] = kind, ["data"] = data }); }

    static readonly JsonSerializerOptions Js = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Stats become [skill, key, count] arrays. A missing iid becomes empty, and job falls back to
    /// its default.
    /// </summary>
    public static string Body(JsonObject cfg, Dictionary<(string, string), int> stats, List<Dictionary<string, object>> events)
    {
        var d = new Dictionary<string, object?>
        {
            ["iid"] = cfg["iid"]?.ToString() ?? "",
            ["v"] = Updater.AppVersion,
            ["job"] = cfg["job"]?.ToString() ?? "전사",
            ["cfg"] = new Dictionary<string, object?> { ["scan_ms"] = (int)Settings.Num(cfg["scan_ms"], 25),
                ["tentative"] = Settings.Bool(cfg, "tentative", true), ["resync"] = Settings.Bool(cfg, "resync_ocr", true) },
            ["stats"] = stats.Select(kv => new object[] { kv.Key.Item1, kv.Key.Item2, kv.Value }).ToList(),
            ["events"] = events,
        };
        return JsonSerializer.Serialize(d, Js);
    }

    /// <summary>
    /// An empty Url disables sending.
    /// </summary>
    public static string Url = "https://telemetry.example/v1/stats";

    public static bool Send(JsonObject? cfg, int timeoutSec = 8)
    {
        if (string.IsNullOrEmpty(Url) || !Settings.Bool(cfg, "telemetry", false)) return false;
        Dictionary<(string, string), int> stats;
        List<Dictionary<string, object>> events;
        // Taking and clearing the collections under the lock lets counting continue while the
        // request runs.
        lock (Lock) { stats = new(Stats); events = new(Events); Stats.Clear(); Events.Clear(); }
        // An empty snapshot counts as success, and no request is made.
        if (stats.Count == 0 && events.Count == 0) return true;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSec) };
            using var req = new HttpRequestMessage(HttpMethod.Post, Url)
            { Content = new StringContent(Body(cfg, stats, events), System.Text.Encoding.UTF8, "application/json") };
            req.Content.Headers.ContentType!.CharSet = null; // charset 파라미터는 붙이지 않는다
            req.Headers.TryAddWithoutValidation("x-bh-app", "cooldown");
            req.Headers.TryAddWithoutValidation("User-Agent", "misazo-cooldown/" + Updater.AppVersion);
            using var r = http.Send(req);
            if (r.IsSuccessStatusCode) return true;
            // 보낼 수 없이 영구 실패인 요청(이벤트가 커져 400/413 등)은 재시도하지 않고 버린다
            if (r.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.RequestEntityTooLarge) return false; // 같은 400/413을 계속 다시 보내지 않도록 이번 통계·이벤트는 버린다
        }
        catch { }
        // On failure the counts are added to anything recorded meanwhile. The snapshot's events go
        // before newer ones and the list is cut to 30, so newest events are lost first: 25 held
        // plus 10 new keeps the first 30.
        lock (Lock)
        {
            foreach (var (k, v) in stats) Stats[k] = Stats.GetValueOrDefault(k) + v;
            var pend = events.Concat(Events).Take(30).ToList();
            Events.Clear(); Events.AddRange(pend); // 30건 한도 유지
        }
        return false;
    }
}
