/*
 * Turns a stream of timestamped experience readings into earned gains, counter rollovers and spent
 * amounts, and keeps per-hunt totals and rates. Every reading enters through Feed, which hands it
 * to FeedRaw. FeedRaw passes a value on to Feed1 only after the next reading confirms it. Feed1
 * commits ordinary rises through Commit and takes small drops as spending. It parks large drops or
 * jumps in a Hold until later ticks decide them. A decided drop goes to Drop, which counts a
 * rollover, records spending, or opens a Wait that a later rise, a drop or a timeout settles.
 * Commit and WaitEnd are the only places that add to the running Hunt, whose samples feed Rate.
 */
using System.Globalization;
using System.Numerics;

namespace Misazo;

/// <summary>
/// One tick's outcome: Gain is experience earned, Conv is rollover units (4 per rollover), and
/// Spent is experience treated as used rather than lost to a rollover.
/// </summary>
public sealed record ExpRes(long Gain, int Conv, long Spent);

/// <summary>
/// 한 번의 경험치 사냥 기록. 시작(t0)·중지(t1) 사이에 번 경험치와 십억경 개수를 쌓는다.
/// </summary>
public sealed class Hunt
{
    public double T0;            // 시작 시각(초)
    public double Last;          // 마지막으로 경험치가 오른 시각
    /// <summary>
    /// Set only by Stop, as the active seconds from T0 up to the stop time.
    /// </summary>
    public double ActiveNow;     // 중지 시점에 Active(중지 t)로 확정한다
    public double T1;            // 중지 시각(초)
    public long Gained;          // 번 경험치
    public int Conv;             // 번 십억경 개수(40억 넘김 보정)
    /// <summary>
    /// Pairs of time and cumulative Gained, used by Rate to find a baseline at the start of a
    /// window.
    /// </summary>
    public readonly LinkedList<(double T, long G)> Samples = new();

    public void AddSample(double t, long g)
    {
        Samples.AddLast((t, g));
        // Keeps at most 4000 samples by dropping the oldest, so a long window may start from a
        // later baseline than asked for.
        if (Samples.Count > 4000) Samples.RemoveFirst();
    }
}

/// <summary>
/// 경험치 읽기값을 받아 40억 넘김(십억경 변환)과 경험치 사용을 가려 사냥 기록에 쌓는 순수 계산.
/// 그림·OCR·시계가 한 군데도 없어서 부작용 없이 시험된다.
/// </summary>
public sealed class ExpTracker
{
    public const long Conv1 = 1_000_000_000L;
    public const long Cap = 4_000_000_000L;
    public const double Idle = 180;

    public const double Every = 0.5;      // 틱 주기(초)
    public const double WrapAfter = 90;   // 떨어진 뒤 다시 오르기를 기다리는 한계(초)
    public const double WrapHot = 3;
    public const double WrapAfterIdle = 20;
    public const double WrapBefore = 60;  // 마지막 오름에서 이보다 오래 지났으면 짧게 기다린다
    public const double Confirm = 0.9;    // 보류를 확정하기까지의 최소 시간(초)

    // ---- 40억 넘김 판정 --------------------------------------------
    // 경험치가 40억이 차면 십억경 4개로 바뀌고 숫자가 작아진다. 떨어진 숫자가 넘김인지,
    // 경험치를 쓴 것인지, 잘못 읽은 값인지 가려서 센다.
    public const long Big = 3_000_000_000L;   // 한 틱에 30억(= 3개)보다 많이 오르면 이상값으로 보고 보류
    /// <summary>
    /// A drop smaller than this is taken as spending at once. It is also the tolerance used when
    /// deciding whether a later reading matches a held value.
    /// </summary>
    public const long SpendMin = 30_000_000L; // 이보다 적게 내리면 경험치를 쓴 것으로 바로 본다
    public const long WrapMaxGain = 3_200_000_000L;  // 0.5초 만에 이보다 많이 번 셈이면 넘김이 아니라 경험치를 쓴 것
    public const double MassWin = 4;      // 대량 처치 글 뒤로 믿는 시간(초)
    public const double SkillWin = 4;     // 스킬 키 뒤로 믿는 시간(초)
    public const double SusKeep = 120;    // 빠진 양을 기억해 되돌아옴을 가리는 시간(초)
    public const long SmallGain = 500_000_000L;
    /// <summary>
    /// About 12 seconds of readings at the 0.5-second tick, used to find the reference value before
    /// a drop.
    /// </summary>
    public const int RawMax = 24;
    public const int HuntLogMax = 10;

    // ---- 핸들 상태 ---------------------------------------------------------
    public long? Cur;
    /// <summary>
    /// Last valid reading not yet passed to Feed1. It is passed on only when the following reading
    /// confirms it.
    /// </summary>
    public long? Pending;                 // 직전 틱의 원값
    public Hunt? HuntNow;
    /// <summary>
    /// A drop or jump that is still undecided. While it exists, Feed1 checks every new value
    /// against it first.
    /// </summary>
    private Hold? _hold;

    public double Rps;                    // 초당 경험치 이동 평균
    /// <summary>
    /// A drop that was not taken as a rollover right away. A later rise turns it into a rollover,
    /// and its timeout turns it into spending.
    /// </summary>
    private Wait? _wait;
    private double? _tLast;
    /// <summary>
    /// Amount and time of the last drop counted as an exact exchange, so that an equal rise within
    /// SusKeep seconds is not counted as earned.
    /// </summary>
    private (long Amount, double T)? _sus;

    private readonly LinkedList<(double T, long V)> _raw = new();

    /// <summary>
    /// These start far in the past so that no context window is open before the first event.
    /// </summary>
    public double MassT = -1e9;  // 대량 처치 글 시각
    public double SkillT = -1e9;  // 스킬 키를 누른 시각
    private double _rawLogUntil = -1e9;  // 진단: 이 시각까지 경험치 읽은 값을 기록한다
    public double TGain = -1e9;  // 경험치가 새로 오른 시각

    public Action<string> Dbg;

    public ExpTracker()
    {
        Dbg = (string _) => { };  // 기본값: 로그를 버린다
    }

    /// <summary>
    /// Example: old 4,999,326,509 and v 999,326,509 give k 9 and d 10. The modulus is 10^9, and old
    /// % 10^9 equals v, so this returns true.
    /// </summary>
    public static bool LeadCut(long old, long v)
    {
        // 앞자리만 빠진 꼴인지 본다(4,999,326,509 → 999,326,509).
        var k = v.ToString().Length;
        if (v >= old) return false;
        var d = old.ToString().Length;
        if (d <= k) return false;
        long mod = 1; for (int i = 0; i < k; i++) mod *= 10;
        return old % mod == v;
    }

    /// <summary>새 숫자가 기존 숫자 안에 들어 있거나, 같은 길이에서 한 글자만 다르면 잘못 읽은 꼴로 본다.</summary>
    public static bool LooksMisread(long a, long v)
    {
        string sa = a.ToString(), sv = v.ToString();
        if (sa.Contains(sv, StringComparison.Ordinal)) return true;
        if (sa.Length != sv.Length) return false;
        int d = 0;
        for (int k = 0; k < sa.Length; k++) if (sa[k] != sv[k]) d++;
        return d <= 1;
    }

    /// <summary>p 앞에 자리를 하나 더 붙여 lo 이상 hi 이하의 값이 되는지 본다.</summary>
    public static bool CutBetween(long p, long lo, long hi)
    {
        long m = 1;
        for (int i = p.ToString().Length; i > 0; i--) m *= 10;
        for (; m <= 10_000_000_000L; m *= 10)
        {
            // Picks the smallest multiple k ≥ 1 of the next power of ten that lifts p to at least
            // lo. Example: p 999,326,509 with m 10^9 and lo 3,999,000,000 gives k 3, and
            // 3,999,326,509 is within hi.
            long k = Math.Max(1, -(long)Math.Floor((double)(p - lo) / m));
            if (p + k * m <= hi) return true;
        }
        return false;
    }

    public static string FmtNum(long v) => v.ToString("#,0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Has no lower bound, so a mass-kill time later than t also counts. SkillAt below requires t
    /// to be at or after SkillT.
    /// </summary>
    private bool MassAt(double t) => t - MassT <= MassWin;

    private bool SkillAt(double t) => 0 <= t - SkillT && t - SkillT <= SkillWin;

    /// <summary>
    /// Examples: 123,456,789 gives 1.2억, 20,000,000,000 gives 200억 once ".0" is dropped, and 56,789
    /// gives 5만. "+" appears only when signed is true.
    /// </summary>
    public static string FmtExp(double v, bool signed = false)
    {
        string sign = signed && v > 0 ? "+" : v < 0 ? "-" : "";
        v = Math.Abs(v);
        string s;
        if (v >= 1e8)
        {
            s = Fmt1(v / 1e8) + "억";
            if (v >= 1e10) s = s.Replace(".0억", "억");
        }
        else if (v >= 10000)
        {
            s = $"{Math.Floor(v / 10000):0}만";
        }
        else
        {
            s = $"{Math.Floor(v):0}";
        }
        return sign + s;
    }

    /// <summary>소수 첫째 자리까지 짝수 쪽으로 반올림한 문자열.</summary>
    public static string Fmt1(double q)
    {
        // Writes 40 fixed decimals so that the tie test below sees the digits past the first
        // decimal, not an early-rounded string.
        string m = q.ToString("F40", CultureInfo.InvariantCulture);
        int dot = m.IndexOf('.');
        string whole = m[..dot];
        string frac = m[(dot + 1)..];
        int d = frac[0] - '0';
        string rest = frac[1..];
        // Rounds half to even. 2.25 has d 2 and an all-zero tail after the 5, so it stays 2.2.
        // 2.35 prints as 2.3500000000000000888… in F40, so the nonzero tail rounds it up to 2.4.
        bool up = rest[0] > '5' || rest[0] == '5' && (rest[1..].Any(c => c != '0') || d % 2 == 1);
        var n = BigInteger.Parse(whole + d) + (up ? 1 : 0);
        // Padding makes values under 1 come out as "0.x" rather than ".x".
        string h = n.ToString().PadLeft(2, '0');
        return h[..^1] + "." + h[^1];
    }

    public static string FmtHms(double sec)
    {
        long s = (long)Math.Max(0, sec);
        // Example: 3725 seconds gives 1:02:05. Negative input shows as 0:00:00.
        return $"{s / 3600}:{s % 3600 / 60:00}:{s % 60:00}";
    }

    /// <summary>
    /// Opens a fresh hunt with a zero sample. A result from the same tick can be passed as first so
    /// that its gain, clamped at zero, and its units count toward the new hunt.
    /// </summary>
    public void Start(double t, ExpRes? first = null)
    {
        HuntNow = new Hunt { T0 = t, Last = t };
        HuntNow.AddSample(t, 0);
        if (first is not null && (first.Gain > 0 || first.Conv != 0))
        {
            HuntNow.Gained = Math.Max(0, first.Gain);
            HuntNow.Conv = first.Conv;
            HuntNow.AddSample(t, HuntNow.Gained);
        }
    }
    /// <summary>
    /// Detaches the running hunt and stamps its active time and stop time. Returns null when no
    /// hunt was running.
    /// </summary>
    public Hunt? Stop(double t)
    {
        var h = HuntNow;
        HuntNow = null;
        if (h is not null)
        {
            h.ActiveNow = Active(h, t);
            h.T1 = t;
        }
        return h;
    }
    public static double Active(Hunt h, double t) => Math.Max(0, t - h.T0);

    public ExpRes? Feed(long? v0, double t)
    {
        // Covers one case: a value that was read once and was then followed straight away by a
        // lower reading. FeedRaw would never pass such a value on. During a mass kill or after a
        // skill key, it is trusted when none of the three values looks like a misread of another.
        // It is also trusted when, if it fell below cur, it cannot be a cur-range value with its
        // leading digit missing.
        if (v0 is { } v && Pending is { } pe && Cur is { } cur
            && 0 <= v && v < Cap && v < pe - SpendMin && pe != cur
            && (MassAt(t) || SkillAt(t))
            && !LooksMisread(cur, pe) && !LooksMisread(v, pe) && !LooksMisread(pe, v)
            && (pe >= cur || !CutBetween(pe, cur, Cap - 1)))
        {
            if (_wait is null || t - _wait.T <= _wait.Lim)
            {
                // FeedRaw runs first so that _raw and Pending advance. Feed1 then processes the
                // single reading pe.
                var raw = FeedRaw(v0, t);
                Dbg($"  (경험치 {FmtExp(pe)} 가 한 번만 읽히고 {FmtExp(v)} 로 떨어짐: 대량 처치 중이라 그 값도 믿음)");
                return Merge(raw, Feed1(pe, t));
            }
        }
        return FeedRaw(v0, t);
    }

    private ExpRes? FeedRaw(long? v0, double t)
    {
        if (v0 is not { } v || v < 0 || v >= Cap)
        {
            if (t <= _rawLogUntil) Dbg(v0 is { } vv ? "  (경험치 읽음 " + FmtNum(vv) + " · 범위 밖이라 버림)" : "  (경험치 못 읽음)");
            return null;
        }

        var w = _wait;
        // A Wait past its limit with no rise settles as spending for the full drop Old − V.
        if (w is not null && t - w.T > w.Lim)
        {
            _wait = null;
            Dbg($"경험치 {FmtExp(w.Old)} → {FmtExp(w.V)} 뒤 {(int)w.Lim}초 동안 오르지 않음: 경험치를 쓴 것(도호귀인 체·마 교환 등)으로 보고 십억경으로 세지 않음");
            return new ExpRes(0, 0, w.Old - w.V);
        }
        // A rise of more than SpendMin but no more than Big over the lowest value since the drop
        // marks the Wait as rising. WaitEnd then counts it as a rollover.
        if (w is not null && w.Low + SpendMin < v && v <= w.Low + Big) w.Rise = true;

        _raw.AddLast((t, v));
        if (_raw.Count > RawMax) _raw.RemoveFirst();
        if (t <= _rawLogUntil) Dbg("  (경험치 읽음 " + FmtNum(v) + ")");

        var prev = Pending;
        Pending = v;
        if (prev is not { } p) return null;
        // The previous value reaches Feed1 only if this reading neither falls below it nor jumps
        // more than Big above it. A one-tick outlier is therefore dropped before the logic in
        // Feed1 sees it.
        if (p > v || v > p + Big) return null;
        return Feed1(p, t);
    }

    private ExpRes? Feed1(long v, double t)
    {
        if (Cur is not { } cur)
        {
            // The first confirmed value only sets the baseline, so nothing is counted for it.
            Cur = v;
            _tLast = t;
            return null;
        }

        var h = _hold;
        if (h is not null)
        {
            // Outside a mass kill, a return to within SpendMin below the baseline also counts as
            // the old flow resuming.
            long slack = h.Mass ? 0 : SpendMin;
            if (h.Kind == "drop" && v >= Math.Max(cur, h.Ref) - slack && v - cur <= Big
                && (h.Cut || h.N < 2 || !h.Mass && v <= h.Ref + SpendMin))
            {
                // A single-tick drop during a mass kill or skill, followed by a value above the
                // baseline, is taken as a real rollover followed by further gain. This holds only
                // when the dropped value is neither a misread nor a leading-digit cut of something
                // in between.
                if (h.N == 1 && !h.Cut && (h.Mass || h.Skill)
                    && v > Math.Max(cur, h.Ref)
                    && !LooksMisread(cur, h.V0) && !LooksMisread(h.Ref, h.V0) && !LooksMisread(v, h.V0)
                    && !CutBetween(h.V0, Math.Max(cur, h.Ref), v))
                {
                    _hold = null;
                    Dbg($"경험치 숫자 {FmtExp(cur)} → {FmtExp(h.V)} 였다가 {FmtExp(v)}: 잘못 읽은 꼴이 아니고 대량 처치 중 → 40억을 넘긴 뒤 또 번 것으로 봄");
                    var dropped = Drop(h, t);
                    return Merge(dropped, Feed1(v, t));
                }
                Dbg($"경험치 숫자 {FmtExp(cur)} → {FmtExp(h.V)} 였다가 원래 흐름({FmtExp(v)})으로 돌아옴: 잘못 읽은 값으로 보고 무시");
                _hold = null;
            }
            else if (h.Kind == "up" && h.V - v > SpendMin)
            {
                // A large jump seen twice right after a mass kill is committed before the later
                // fall is judged. Otherwise the jump is discarded as a misread.
                if (h.N >= 2 && h.Ctx)
                {
                    _hold = null;
                    Dbg($"경험치 {FmtExp(cur)} → {FmtExp(h.V)} 로 크게 오른 뒤 {FmtExp(v)} 로 떨어짐: 대량 처치 직후라 오른 값을 믿고 떨어짐을 따로 판정");
                    var risen = Commit(h.V, h.T, false);
                    return Merge(risen, Feed1(v, t));
                }
                Dbg($"경험치 숫자 {FmtExp(cur)} → {FmtExp(h.V)} 로 크게 뛰었다가 다시 {FmtExp(v)}: 잘못 읽은 값으로 보고 무시");
                _hold = null;
            }
            else
            {
                // A value from SpendMin below the held value up to Big above it confirms the hold.
                // The hold is settled after 3 ticks that span at least Confirm seconds. Example:
                // first tick at 10.0 and ticks at 10.5 and 11.0 give N 3 and 1.0 s, so it settles.
                if (h.V - SpendMin <= v && v <= h.V + Big)
                {
                    h.V = Math.Max(h.V, v);
                    h.N++;
                    if (h.N < 3 || t - h.T < Confirm) return null;
                    _hold = null;
                    return h.Kind == "drop" ? Drop(h, t) : Commit(h.V, t, false);
                }
                // An unconfirmed value ends a drop hold that was seen often enough: 1 tick with
                // mass-kill or skill context, otherwise 2. The drop is settled first and the new
                // value is then judged against the updated baseline.
                if (h.Kind == "drop" && h.N >= (h.Mass || h.Skill ? 1 : 2))
                {
                    _hold = null;
                    var dropped = Drop(h, t);
                    return Merge(dropped, Feed1(v, t));
                }
                // Otherwise the old hold is abandoned and the new value starts its own hold.
                _hold = v < cur ? DropHold(v, t) : UpHold(v, t);
                return null;
            }
        }

        if (v < cur)
        {
            if (cur - v < SpendMin)
            {
                long spent = cur - v;
                Cur = v;
                _tLast = t;
                return new ExpRes(0, 0, spent);
            }
            Hold nh = DropHold(v, t);
            _hold = nh;
            Dbg($"경험치 숫자가 떨어짐 {FmtExp(cur)} → {FmtExp(v)}: 40억이 찬 것인지 확인 중");
            Dbg($"  (기준 {FmtNum(cur)} → {FmtNum(v)} · 최근 읽은 값: {string.Join(", ", _raw.Skip(Math.Max(0, _raw.Count - 10)).Select(x => (x.T - t).ToString("0.0", CultureInfo.InvariantCulture) + "초 " + FmtNum(x.V)))}{(nh.Mass ? " · 대량 처치 직후" : "")}{(nh.Skill ? " · 스킬 키 직후" : "")}{(nh.Cut ? " · 앞자리만 빠진 꼴" : "")})");
            // Logs raw readings for the next 3 seconds so that the outcome of the hold can be
            // traced.
            _rawLogUntil = t + 3;
            return null;
        }
        if (v - cur > Big)
        {
            _hold = UpHold(v, t);
            return null;
        }
        return Commit(v, t, false);
    }

    private Hold UpHold(long v, double t) =>
        new Hold { V = v, T = t, N = 1, Kind = "up", Ctx = MassAt(t) };

    private Hold DropHold(long v, double t)
    {
        double tl = _tLast ?? t;
        long refV = Cur!.Value;
        double gap = t - tl;
        var raw = _raw.ToList();
        // Skips the last two readings, which are the dropped value and the one after it. Among
        // earlier readings since the last commit, it climbs to the latest value within Big above
        // the reference. The gap runs from that reading, less one tick.
        foreach (var (rt, rv) in raw.Take(Math.Max(0, raw.Count - 2)))
        {
            if (rt >= tl && refV <= rv && rv <= refV + Big)
            {
                refV = rv;
                gap = t - rt - Every;
            }
        }
        // Widens the context windows by however much the last reading interval exceeded 0.75 s.
        // This keeps a delayed tick from pushing the drop just outside a window.
        double slack = raw.Count >= 3 ? Math.Max(0, raw[^2].T - raw[^3].T - 0.75) : 0;
        return new Hold
        {
            V = v, V0 = v, T = t, N = 1, Kind = "drop", Ref = refV, Gap = gap,
            Mass = t - MassT <= MassWin + slack,
            Skill = 0 <= t - SkillT && t - SkillT <= SkillWin + slack,
            Cut = LeadCut(refV, v) || LeadCut(Cur.Value, v),
        };
    }

    private static ExpRes? Merge(params ExpRes?[] rs)
    {
        List<ExpRes> list = rs.OfType<ExpRes>().ToList();
        if (list.Count == 0) return null;
        return new ExpRes(list.Sum(r => r.Gain), list.Sum(r => r.Conv), list.Sum(r => r.Spent));
    }

    private ExpRes? Drop(Hold ho, double t)
    {
        long v0 = ho.V0, v = ho.V;
        double t0 = ho.T;
        var tLast = _tLast;
        long cur0 = Cur!.Value;
        // A gain within 3 seconds before the drop counts as the experience still rising.
        bool rising = t0 - TGain <= 3;
        ExpRes? pre = null;
        // First commits any gain up to the reference value, so the rollover is measured from the
        // true pre-drop level.
        if (ho.Ref > Cur) pre = Commit(ho.Ref, t0, false);

        long cur = Cur.Value;
        // Example: cur 3,900,000,000 and v0 150,000,000 give a gain of 250,000,000 if this is a
        // rollover.
        long gainIfWrap = Cap - cur + v0;
        var w = _wait;
        // The value climbed more than SpendMin after the drop, so it is taken as a rollover at
        // once. An open Wait is settled as a rollover too. _tLast is restored so that the rate
        // step in Commit spans from before the reference commit.
        if (v - v0 > SpendMin)
        {
            var ended = w is not null ? WaitEnd(w, t0, "떨어진 뒤 또 40억을 넘음") : null;
            _tLast = tLast;
            return Merge(pre, ended, Commit(v, t, true));
        }

        bool cut = LeadCut(cur, v0);
        // A leading-digit cut, or an exact multiple of Conv1 dropped with no mass kill and no
        // rising, counts as spending. Example: 2,700,000,000 to 700,000,000 is spending of
        // 2,000,000,000, remembered in _sus.
        if (cut || !ho.Mass && !rising && (cur - v0) % Conv1 == 0)
        {
            Dbg($"경험치 {FmtExp(cur)} → {FmtExp(v0)}: {(cut ? "앞자리만 빠진 숫자(가려짐 또는 정확한 교환)" : $"정확히 {(cur - v0) / 100_000_000L}억이 빠짐(교환)")} → 40억 넘김으로 세지 않음");
            if (w is not null) w.Low = Math.Min(w.Low, v);
            _sus = (cur - v0, t0);
            Cur = v;
            _tLast = t;
            return Merge(pre, new ExpRes(0, 0, cur - v0));
        }

        // Example: cur 1,000,000,000 and v0 500,000,000 would mean 3,500,000,000 gained within
        // about one tick. That is over WrapMaxGain, so it counts as spending.
        if (ho.Gap <= 1.2 && gainIfWrap > WrapMaxGain && !ho.Mass)
        {
            Dbg($"경험치 {FmtExp(cur)} → {FmtExp(v0)}: 40억 넘김이라면 0.5초 만에 {FmtExp(gainIfWrap)}를 번 셈이라 경험치를 쓴 것(도호귀인 체·마 교환 등)으로 봄");
            if (w is not null) w.Low = Math.Min(w.Low, v);
            Cur = v;
            _tLast = t;
            return Merge(pre, new ExpRes(0, 0, cur - v0));
        }

        var prevEnd = w is not null ? WaitEnd(w, t0, null) : null;
        bool stale = t0 - TGain > WrapBefore;
        // Stale means no gain for more than WrapBefore seconds. A near-full counter needing at
        // most SmallGain to roll over counts as a rollover only when the counter is not stale.
        bool small = gainIfWrap <= SmallGain && !stale;
        if (rising || ho.Mass || ho.Skill || small || ho.Ref > cur0)
        {
            Cur = cur;
            _tLast = tLast;
            Dbg($"경험치 {FmtExp(cur)} → {FmtExp(v0)}: {(rising || ho.Ref > cur0 ? "오르던 중에 떨어짐" : ho.Mass ? "대량 처치 글 직후" : ho.Skill ? "스킬 키 직후" : "가득 찬 통이 조금 벌어 넘어감")} → 40억 넘김");
            return Merge(pre, prevEnd, Commit(v, t, true));
        }

        // Undecided drops wait for a rise. The limit is shorter after a long idle, and the
        // baseline moves to the held value meanwhile.
        _wait = new Wait { Old = cur, V = v0, Low = v, T = t0, Lim = stale ? WrapAfterIdle : WrapAfter };
        Cur = v;
        _tLast = t;
        return Merge(pre, prevEnd);
    }

    private ExpRes WaitEnd(Wait w, double tSeen, string? why)
    {
        _wait = null;
        // A Wait that never rose and is closed by a new drop without a stated reason counts as
        // spending. Otherwise it counts as a rollover worth Cap − Old + V.
        if (!w.Rise && why is null && !w.Hot)
        {
            Dbg($"경험치 {FmtExp(w.Old)} → {FmtExp(w.V)}: 오르지 않은 채 또 떨어짐, 경험치를 쓴 것으로 봄");
            return new ExpRes(0, 0, w.Old - w.V);
        }
        long gain = Cap - w.Old + w.V;
        int conv = 4;
        Dbg($"경험치 {FmtExp(w.Old)} → {FmtExp(w.V)}: {why ?? "오른 뒤 곧바로 또 떨어짐"} → 앞의 것도 40억이 차서 십억경 {conv}개로 바뀐 것 (그사이 번 경험치 {FmtExp(gain)})");
        // Adds to the hunt directly, because this gain never passes through Commit.
        if (HuntNow is { } hunt)
        {
            hunt.Gained += gain;
            hunt.Conv += conv;
            hunt.Last = tSeen;
            hunt.AddSample(tSeen, hunt.Gained);
        }
        TGain = tSeen;
        return new ExpRes(gain, conv, 0);
    }

    private ExpRes? Commit(long v, double t, bool wrapped)
    {
        long cur = Cur!.Value;
        if (_sus is { } s && t - s.T > SusKeep) _sus = null;

        long diff = v - cur;
        bool undo = _sus is { } su && diff == su.Amount;
        // An exact-multiple rise of at most Big, with no context and no gain in the last 3 s, is
        // taken as experience restored from units, not earned.
        bool spentBack = diff > 0 && diff % Conv1 == 0 && diff <= Big && !MassAt(t) && !SkillAt(t) && t - TGain > 3;
        if (!wrapped && (undo || spentBack))
        {
            Dbg($"경험치 {FmtExp(cur)} → {FmtExp(v)}: {(undo ? "빠졌던 만큼 그대로 되돌아옴" : $"정확히 {diff / 100_000_000L}억이 오름(십억경 사용)")} → 번 경험치로 치지 않음");
            // The baseline moves to v inside an open Wait, and its rise flag is cleared, so the
            // restore does not count as a post-drop rise.
            if (_wait is { } w)
            {
                w.Low = v;
                w.Rise = false;
            }
            _sus = null;
            Cur = v;
            _tLast = t;
            return null;
        }

        // Floored at 0.05 s so that a missing or repeated timestamp cannot divide by zero.
        double dt = Math.Max(0.05, t - (_tLast ?? t));
        int conv = 0;
        long gain;
        if (wrapped)
        {
            gain = Cap - cur + v;
            conv = 4;
            Dbg($"경험치 {FmtExp(cur)} → {FmtExp(v)}: 40억이 차서 십억경 {conv}개로 바뀜 (그사이 번 경험치 {FmtExp(gain)})");
        }
        else
        {
            gain = v - cur;
        }

        // Any positive gain while a Wait is open confirms the earlier drop as a rollover. Its
        // hidden gain and 4 units are added to this result.
        if (gain > 0 && _wait is { } wt)
        {
            _wait = null;
            long before = Cap - wt.Old + wt.V;
            conv = 4;
            gain += before;
            Dbg($"경험치 {FmtExp(wt.Old)} → {FmtExp(wt.V)}: 40억이 차서 십억경 {conv}개로 바뀜 (그사이 번 경험치 {FmtExp(before)}, 떨어진 뒤 {(t - wt.T).ToString("0.0", CultureInfo.InvariantCulture)}초 만에 다시 오름)");
        }

        if (gain > 0) TGain = t;
        if (gain != 0 && dt <= 5)
        {
            double k = Math.Min(1, dt / 30);
            // Moving average with weight dt/30. At dt 0.5 the weight is about 0.0167. The first
            // nonzero rate is seeded at half the instantaneous value, and gaps over 5 s are
            // skipped.
            Rps = Rps != 0 ? Rps * (1 - k) + gain / dt * k : gain / dt * 0.5;
        }
        Cur = v;
        _tLast = t;

        // Units without gain still add to Conv, but samples and Last change only when the gain is
        // nonzero.
        if (HuntNow is { } hunt && (gain != 0 || conv != 0))
        {
            hunt.Gained += gain;
            hunt.Conv += conv;
            if (gain != 0)
            {
                hunt.Last = t;
                hunt.AddSample(t, hunt.Gained);
            }
        }
        if (gain == 0 && conv == 0) return null;
        return new ExpRes(gain, conv, 0);
    }

    /// <summary>시간당 경험치. window가 있으면 그 구간만, 없으면 사냥 전체로 잰다.</summary>
    public double Rate(double t, double? window = null)
    {
        var hunt = HuntNow;
        if (hunt is null) return 0;
        // Over the whole hunt the rate is Gained per active hour. It stays 0 until 10 seconds have
        // passed.
        if (window is not { } win)
        {
            double act = Active(hunt, t);
            return act >= 10 ? hunt.Gained * 3600.0 / act : 0;
        }

        (double T, long G)? from = null;
        // Takes the last sample before the window start as the baseline. Example: t 1000, window
        // 600 and a sample at 390 give a span of 600 and a rate of (Gained − G) × 6.
        foreach (var (st, sg) in hunt.Samples)
        {
            if (st >= t - win) break;
            from = (st, sg);
        }
        from ??= hunt.Samples.First!.Value;
        double span = Math.Min(win, t - from.Value.T);
        return span >= 10 ? (hunt.Gained - from.Value.G) * 3600.0 / span : 0;
    }

    /// <summary>
    /// After this, the next two valid readings rebuild the baseline, and no gain is counted across
    /// the gap.
    /// </summary>
    public void ResetRead()
    {
        Cur = null;
        Pending = null;
        _hold = null;
        _wait = null;
    }

    private sealed class Hold
    {
        public long V, V0;      // 보류 중 가장 큰 값과 처음 떨어진 값
        public long Ref;        // 떨어지기 전의 기준값
        public double T, Gap;   // 첫 틱 시각, 직전 기록과의 틈
        public int N;           // 보류된 틱 수
        public bool Mass, Skill; public bool Cut;  // 대량 처치 직후 / 스킬 키 직후 / 앞자리만 빠진 꼴
        public bool Ctx;        // 대량 처치 직후의 경험치 오름
        /// <summary>
        /// Either "drop" or "up". Feed1 branches on this value.
        /// </summary>
        public string Kind = "";
    }

    private sealed class Wait
    {
        public long Old, V, Low;  // 떨어지기 전 값 / 떨어진 값 / 마지막으로 내려간 값
        public double T;
        public double Lim;          // 기다릴 한계(초)
        public bool Rise, Hot;      // 잠시 뒤 경험치가 오르기 시작함
    }
}
