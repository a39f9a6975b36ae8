/*
 * Matches log lines against Pats and turns a hit into a snapshot request. Trigger admits a request
 * only when sending is on and the per-skill, per-kind, hourly, daily and per-kind-daily limits
 * allow it. An admitted request raises the counters kept under cfg["snap_cnt"], calls Save, and
 * waits in _pending until Tick sees its due time pass. Tick then builds a bundle from Ring over
 * the Range window and passes it to Out. The cooldown maps and _pending are shared under _lock,
 * while the counters live in the cfg object itself.
 */
namespace Misazo;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>문제 스냅샷 트리거와 구간 계산을 합친 문제 스냅 조율기.
/// Now/GameOk/LastChatKey/Cfg/Out 등은 바깥에서 바꿔 넣을 수 있다.</summary>
public static class ProblemSnap
{
    /// <summary>
    /// Seconds since the Unix epoch as a double; every t in this class uses this scale, so a
    /// replacement must too.
    /// </summary>
    public static Func<double> Now = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
    public static Func<bool> GameOk = () => true;
    /// <summary>
    /// Negative infinity means no chat key was ever seen, so the chat-gap check in Allowed always
    /// passes.
    /// </summary>
    public static Func<double> LastChatKey = () => double.NegativeInfinity;
    public static Func<JsonObject?> Cfg = () => null;
    public static Action<byte[], string, string> Out = (zip, kind, skill) => { };
    /// <summary>
    /// Seconds from trigger to build; with 1.5 the default and manual windows, which end at tTrig +
    /// 1.5, have already closed when Tick builds.
    /// </summary>
    public static double BuildDelay = 1.5;
    // 앱이 Ctx를 만들어 넣음(없으면 cfg의 job으로 기본값)
    public static Func<SnapBundle.Ctx>? Context;
    public static string Url = "https://snap-telemetry.example/v1/snap";

    /// <summary>
    /// Daily cap per quota key from KindKey; the three exp_* kinds share the "exp" entry, and a key
    /// missing here falls back to DayMax in Allowed.
    /// </summary>
    public static readonly Dictionary<string, int> KindDayMax = new()
    {
        ["gyeok0"] = 3, ["unk_ok"] = 6, ["nomsg"] = 3, ["revert"] = 3, ["resync"] = 3,
        ["restart"] = 3, ["ok_flood"] = 2, ["exp"] = 6, ["manual"] = 5,
    };

    public static SnapRing Ring = new(5, 6, 90, 10, 90, 1500000, 3000000);
    public static Action? Save;
    public const int DayMax = 30;
    public const int HourMax = 10;

    /// <summary>
    /// Checked in order, and only the first match counts. Group 1, when present, becomes the skill;
    /// the exp_* patterns have no group, so their skill is null.
    /// </summary>
    public static readonly (Regex re, string kind)[] Pats =
    {
        (new Regex(@"^  → (.+?) 글이 안 떠서 무시"), "nomsg"),
        (new Regex(@"^  \(임시 쿨타임 되돌림: (.+?)\)"), "revert"),
        (new Regex(@"^  → (.+?) 남은 쿨타임 \d+초로 맞춤"), "resync"),
        (new Regex(@"^  \((.+?): 바는 쿨타임 중.*바가 틀려 새로 시작\)"), "restart"),
        (new Regex(@"^  → (.+?) 쿨타임 시작 \(글은 못 읽었지만"), "ok_flood"),
        (new Regex(@"^  → (.+?) 외웠습니다 글이 떴지만 이름 모양이 배운 것과 다름"), "unk_ok"),
        (new Regex(@"^  (파력무참'극) 뒤 60초 동안 힐격 글이 한 번도 안 읽힘"), "gyeok0"),
        (new Regex(@"^경험치 숫자가 떨어짐"), "exp_drop"),
        (new Regex(@"잘못 읽은 값으로 보고 무시$"), "exp_bad"),
        (new Regex(@"경험치를 쓴 것"), "exp_spent"),
    };

    public static void ResetForTest()
    {
        lock (_lock)
        {
            _lastKind.Clear();
            _lastKindSkill.Clear();
            _pending.Clear();
        }
    }

    public static void Note(string msg)
    {
        try
        {
            foreach (var (re, kind) in Pats)
            {
                var m = re.Match(msg);
                if (m.Success)
                {
                    // Groups always includes group 0, so a count above 1 means the pattern has its
                    // own capture.
                    var skill = m.Groups.Count > 1 ? m.Groups[1].Value : null;
                    if (skill != null && skill.Length > 30) skill = skill[..30];   // 너무 긴 이름은 자름(가비지 방지)
                    Trigger(kind, skill, Now());
                    return;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Guards _lastKind, _lastKindSkill and _pending. Allowed takes it again while Trigger holds
    /// it, which works because a C# lock is re-entrant on the same thread.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Keyed by the raw kind, unlike the quota, so exp_drop and exp_bad keep separate 120 s
    /// cooldowns while sharing one daily cap.
    /// </summary>
    private static readonly Dictionary<string, double> _lastKind = new();
    private static readonly Dictionary<string, double> _lastKindSkill = new();
    /// <summary>
    /// due is when Tick may build; tTrig is the trigger time that fixes the window.
    /// </summary>
    private static readonly List<(double due, string kind, string? skill, double tTrig)> _pending = new();

    /// <summary>kind 묶는 키 — exp_* 는 "exp" 쿼타 하나로</summary>
    private static string KindKey(string kind) => kind.StartsWith("exp_") ? "exp" : kind;
    private static string SkillKey(string kind, string? skill) => kind + "|" + skill;
    /// <summary>
    /// Shifts the UTC instant by a fixed nine hours, so DayOf and HourOf roll over at the shifted
    /// midnight; for example, 15:30 UTC formats as 00:30 of the next day, which resets the daily
    /// count.
    /// </summary>
    private static DateTimeOffset Kst(double t) => DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Floor(t * 1000)).AddHours(9);
    private static string DayOf(double t) => Kst(t).ToString("yyyy-MM-dd");
    private static string HourOf(double t) => Kst(t).ToString("yyyy-MM-dd'T'HH");

    /// <summary>
    /// A stored day or hour that differs from t's reads as 0, so the counters reset lazily, with no
    /// timer; the per-kind count survives only on the same day.
    /// </summary>
    private static (int, int, int) Counts(JsonObject cfg, string kind, double t)
    {
        var c = cfg["snap_cnt"] as JsonObject;
        if (c == null) return (0, 0, 0);
        bool sameDay = c["day"] is JsonValue dv && dv.TryGetValue<string>(out var d) && d == DayOf(t);
        bool sameHour = c["hour"] is JsonValue hv && hv.TryGetValue<string>(out var h) && h == HourOf(t);
        int dn = sameDay ? (int)Settings.Num(c["n"], 0) : 0;
        int hn = sameHour ? (int)Settings.Num(c["hn"], 0) : 0;
        int kn = (sameDay && c["kinds"] is JsonObject k) ? (int)Settings.Num(k[KindKey(kind)], 0) : 0;
        return (dn, hn, kn);
    }

    /// <summary>꺼지면 즉시 false</summary>
    public static bool Allowed(string kind, string? skill, double t, JsonObject cfg)
    {
        lock (_lock)
        {
            if (!Settings.Bool(cfg, "snap_send", false)) return false;   // 꺼지면 즉시 false
            if (!GameOk()) return false;
            // The chat gap grows with how far the window reaches back: default kinds get max(15, 4
            // + 1) = 15 s, manual max(15, 8.5 + 1) = 15 s, and gyeok0 max(15, 60 + 1) = 61 s.
            double need = Math.Max(15, t - Range(kind, t).s + 1);
            if (t - LastChatKey() < need) return false;                    // 채팅 입력과 겹침 방지
            if (_lastKindSkill.TryGetValue(SkillKey(kind, skill), out var last) && t - last < 20) return false;            // 같은 스킬 20초
            // manual skips this 120 s kind gap but still obeys the 20 s per-skill gap above.
            if (kind != "manual" && _lastKind.TryGetValue(kind, out var last2) && t - last2 < 120) return false;          // 같은 종류 120초
            var (dn, hn, kn) = Counts(cfg, kind, t);
            // These two caps count all kinds together.
            if (dn >= DayMax || hn >= HourMax) return false;
            int kindMax = KindDayMax.GetValueOrDefault(KindKey(kind), DayMax);
            if (kn >= kindMax) return false;   // 한 종류(exp 통합)가 하루 보낼 수 없을 만큼 많음
            return true;
        }
    }

    public static bool Trigger(string kind, string? skill, double t)
    {
        // Read outside the lock; Allowed checks snap_send again inside it.
        var cfg = Cfg();
        if (cfg == null || !Settings.Bool(cfg, "snap_send", false)) return false;
        lock (_lock)
        {
            if (!Allowed(kind, skill, t, cfg)) return false;
            // Counted again with the same t, so the new totals are the old ones + 1, or restart at
            // 1 after a day or hour change.
            var (dn, hn, kn) = Counts(cfg, kind, t);
            var ck = cfg["snap_cnt"] as JsonObject;
            // The old kinds map is kept only on the same day. It is cloned because a JsonNode can
            // have only one parent, and attaching the original to the new snap_cnt would throw
            // while it still belongs to the old one.
            var kinds = (ck != null && ck["day"] is JsonValue dv && dv.TryGetValue<string>(out var d) && d == DayOf(t) && ck["kinds"] is JsonObject k)
                ? k.DeepClone().AsObject() : new JsonObject();
            kinds[KindKey(kind)] = kn + 1;
            // Replacing snap_cnt whole keeps the strings and counts consistent; e.g. n = 4 and hn
            // = 2 in the same hour become n = 5, hn = 3.
            cfg["snap_cnt"] = new JsonObject
            {
                ["day"] = DayOf(t), ["n"] = dn + 1,
                ["hour"] = HourOf(t), ["hn"] = hn + 1,
                ["kinds"] = kinds,
            };
            // Cooldowns are set at admission, so a request later dropped in Tick still blocks
            // repeats.
            _lastKind[kind] = t;
            _lastKindSkill[SkillKey(kind, skill)] = t;
            Save?.Invoke();                      // 쿼타+쿨타임 → Settings.json 즉시 기록
            _pending.Add((t + BuildDelay, kind, skill, t));
        }
        return true;
    }

    /// <summary>UI 틱마다 호출 — due가 지난 항목을 꺼내 구간을 묶어 Out으로 넘김</summary>
    public static void Tick(double t)
    {
        List<(double due, string kind, string? skill, double tTrig)> fire;
        try
        {
            lock (_lock)
            {
                // Due items are copied and removed under the lock; building runs outside it, so a
                // slow bundle does not hold up Note or Trigger.
                fire = _pending.Where(p => p.due <= t).ToList();
                _pending.RemoveAll(p => p.due <= t);
            }
        }
        catch { return; }

        foreach (var p in fire)
        {
            // Each item stands alone: an exception in Range, Build or Out drops only that item,
            // and the item is not queued again.
            try
            {
                // Computed from the trigger time rather than t, so a late tick still covers the
                // same span.
                var (s, e) = Range(p.kind, p.tTrig);
                var cfg = Cfg() ?? new JsonObject();
                // A request dropped here has already used up its quota and cooldown.
                if (!Settings.Bool(cfg, "snap_send", false)) continue;       // 꺼져 있으면 보내지 않음
                // Without an app-supplied Context, a default is built from cfg's job, or from the
                // fixed job name when cfg has none.
                var ctx = Context?.Invoke()
                    ?? new SnapBundle.Ctx(cfg["job"]?.ToString() ?? "전사", "", 0, 0, 0, new());
                var zip = SnapBundle.Build(Ring, p.kind, p.skill, p.tTrig, s, e, cfg, ctx);
                Out(zip, p.kind, p.skill);
            }
            catch { }
        }
    }

    /// <summary>
    /// Window (start, end) around the trigger: gyeok0 covers the 60 s before it, manual spans 10 s
    /// ending 1.5 s after it, and every other kind spans 5.5 s. Allowed also uses the start to size
    /// the chat gap.
    /// </summary>
    public static (double s, double e) Range(string kind, double tTrig) => kind switch
    {
        "gyeok0" => (tTrig - 60, tTrig),
        "manual" => (tTrig - 8.5, tTrig + 1.5),
        _ => (tTrig - 4, tTrig + 1.5),
    };
}
