/*
 * Turns raw key presses into ordered work items and holds the shared state that the other parts of
 * Engine read and change. OnPress sorts each key into one of several kinds: a modifier,
 * auto-repeat, chat typing, the hunt shortcut, an ignored combo, a deferred bare key, or a skill
 * key. Each kind that needs further work is pushed onto Q as a (type, time, value) item, and Tick
 * later drains Q in order. LoadFromCfg and ReloadSkills build the skill list, cooldown corrections
 * and learned shapes from Settings. Mana-formula skills get their cooldown from the mana read at
 * key time. WatchManaDrop later corrects it from the history that AddMana fills.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Misazo;

public sealed partial class Engine
{
    public Rules R;
    public Settings Cfg;
    /// <summary>
    /// Every timestamp in the engine comes from this delegate, as Unix seconds with millisecond
    /// precision. Replacing it moves the clock for all the code at once.
    /// </summary>
    public Func<double> Now = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
    public Func<bool> GameOk = () => true;                                // 게임 창이 맨 앞일 때만
    public Func<List<string>> HeldModsFn = KeyNames.HeldMods;            // 지금 누른 채 있는 조합키
    public Func<bool> WinHeldFn = KeyNames.WinHeld;                      // 윈도우 키가 눌려 있는지 (Win 조합키)
    public Action Save;
    public Action<string> DbgOut = _ => { };
    public Action<double, RgbImage, LineInfo> OnLine;                    // 새 채팅 줄(줄 그림, 줄 정보)
    public bool RunBackground = true;                                    // false = 동시 실행 없이 바로 처리 (단위 테스트)
    /// <summary>
    /// Incremented by every GyeokHit. Tick sets it back to 0 when it sees a new use of the skill.
    /// </summary>
    public int GyeokSince;                                               // 마지막으로 파력무참'극을 쓴 뒤 힐격 글을 읽은 횟수
    /// <summary>
    /// NaN means no watch is running. Tick logs once if GyeokSince is still 0 after 60 seconds,
    /// then clears this back to NaN.
    /// </summary>
    public double GyeokWatchFrom = double.NaN;                           // 이때부터 60초 동안 힐격 글이 없으면 기록
    /// <summary>
    /// A concurrent queue, because the background tasks in GyeokLearn and ResyncFromFail enqueue
    /// from Task.Run. Types used are "key", "ckey", "txt", "hunt", "msg", "gyeok", "gyeok_tpl",
    /// "resync" and "panel". Tick dispatches on the type.
    /// </summary>
    public readonly ConcurrentQueue<(string Type, double T, object Val)> Q = new();  // 키/글 → 계산 루프 (순서대로)

    /// <summary>
    /// Pending.K is an index into Skills, so any rebuild of Skills must clear this list, as
    /// ReloadSkills does.
    /// </summary>
    public readonly List<Pending> PendingList = new();     // 키 눌림 (결과 기다리는 중)
    public readonly List<MsgEvent> Fails = new();
    /// <summary>
    /// OnRelease removes the key. A second press of a key still in this set within 1 second of the
    /// previous one is dropped as auto-repeat.
    /// </summary>
    public readonly HashSet<string> Down = new();          // 눌려 있는 키 (자동 반복 구분)
    public readonly HashSet<string> Held = new();          // 지금 누른 채 있는 조합

    public List<Skill> Skills = new();
    /// <summary>
    /// Seconds added to a skill's listed cooldown by CdOf. LearnCd writes to it, and both loaders
    /// leave out Rules.PressStart skills.
    /// </summary>
    public Dictionary<string, double> CdFix = new();
    public readonly Dictionary<string, double> LastPress = new();    // 자동 반복 구분
    public readonly Dictionary<string, double> ModDown = new();      // 조합키가 눌린 시각
    /// <summary>
    /// OnPress keeps only the last 3 seconds of entries. OrphanOk scans them newest first. ModHeld
    /// is true when Shift, Ctrl or Alt was among the modifiers.
    /// </summary>
    public List<(string Name, double T, bool ModHeld)> ComboIgn = new();  // 조합키와 함께 눌려 무시한 스킬 키
    public Dictionary<string, GrayImage> Sigs = new();    // 스킬별 '외웠습니다' 글의 이름 모양
    /// <summary>
    /// Set when a bare key is also the last key of some combo hotkey. A modifier pressed within
    /// Rules.ComboWin turns it into the combo. Otherwise Tick flushes it as the bare key.
    /// </summary>
    public (double T, string K)? Defer;                   // 보류한 글자 키 (조합키가 늦게 들어올 수 있음)
    /// <summary>
    /// The -99 sentinel means "never typed". The typing timeout in OnPress checks for it explicitly
    /// so it is not treated as a real time.
    /// </summary>
    public double LastTxt = -99.0;
    public double TypingT;
    public double TypIgn = -99.0;                          // 채팅 중 무시한 스킬 키: 바로 뒤에 스킬 글이 오면 채팅이 아니었음
    public bool Typing;
    public bool TypingSoft;
    public int Count;                                      // 마지막으로 읽은 채팅 줄 수
    public int NomsgRun;                                   // 글이 안 뜬 스킬 키가 이어진 횟수
    public double LastSkillKey = -99.0;
    public double LastSkillKeyOk = -1e9;
    public double LastFloodT = -1e9;
    /// <summary>
    /// OnPress extends WatchUntil to the press time plus 6.5 seconds. WatchFrom is reset only when
    /// the previous window has ended, so a run of presses shares one baseline in SampleFrame.
    /// </summary>
    public double WatchUntil, WatchFrom;                   // 스킬 키를 누른 뒤 '외웠습니다' 줄을 따로 살피는 구간
    public List<(double T, string N)> TxtT = new();        // 이어서 누른 글자 키
    /// <summary>
    /// Tick counts the distinct keys in here around a Rules.PressStart press to decide that the
    /// press was chat.
    /// </summary>
    public List<(double T, string N)> TxtHist = new();     // 최근 10초 (짧게 이어 쳐도 채팅 감지)
    public double BuffOn = -99.0;
    public double BuffOff = -99.0;

    /// <summary>
    /// Tick compares this with the current Until of the skill. A jump of more than 1 second counts
    /// as a new use.
    /// </summary>
    double _gyeokPrevUntil;                                // 이 계산 주기 직전의 도사 파력무참'극 쿨타임 (늘어남 = 사용)

    // ---------- 마력 숫자 읽기 ----------
    // regions.mana_region 으로 마력 숫자 칸을 잡았을 때만 쓴다.
    public readonly List<(double T, long V)> ManaHist = new();   // 화면에서 읽은 마력 (최근 600개)
    public readonly object ManaLock = new();
    /// <summary>
    /// ManaAt accepts samples up to this many seconds after the requested time.
    /// </summary>
    public const double ManaScan = 0.02;
    /// <summary>
    /// ManaAt prefers this value over the history when its time is within 0.05 seconds of the time
    /// asked for.
    /// </summary>
    public (double T, long V)? ManaKey;            // 마력 스킬 키를 누른 순간 읽은 마력
    public Func<long?> ManaNow;                      // 지금 화면에서 읽은 마력
    public Action<string> ManaFailSnap;              // 마력 숫자를 못 읽었을 때 그림 기록
    public Action HuntKey;                           // 사냥 바로가기 키가 눌렸을 때
    public const double ManaWatch = 2.0;             // 키를 누른 뒤 이 시간 안에 마력이 절반으로 떨어지는 순간을 찾음

    void Dbg(string m) { Telemetry.Note(m); DbgOut(m); }
    /// <summary>
    /// GyeokLearning stops offering lines once this reaches 60.
    /// </summary>
    int _gyeokTries;                                 // 힐격 글 모양 배우기 시도 횟수
    /// <summary>
    /// GyeokLearn starts at most one attempt per 0.5 seconds of message time.
    /// </summary>
    double _gyeokTryT = -99.0;
    /// <summary>
    /// Volatile because the background task clears it in its finally block, while the calling
    /// thread reads it.
    /// </summary>
    volatile bool _gyeokBusy;
    /// <summary>
    /// Guarded by locking the set itself. It holds at most one running number read per skill name.
    /// </summary>
    readonly HashSet<string> _resyncBusy = new();    // 못 쓴 글을 읽는 중인 스킬 이름

    public Engine(Settings cfg)
    {
        Cfg = cfg;
        // Replaced again inside LoadFromCfg. This line only ensures R is never null.
        R = new Rules(cfg.Job);
        LoadFromCfg();
    }

    public void LoadFromCfg()
    {
        R = new Rules(Cfg.Job);
        // A null hotkey becomes "". Much of the engine tests Hk == "" to mean "no key".
        Skills = Cfg.Skills.Select(s => new Skill { N = s.N, Cd = s.Cd, Hk = s.Hk ?? "" }).ToList();
        // Pending entries refer to skills by index into the old list.
        PendingList.Clear();
        // Rules.PressStart skills never carry a learned correction, so CdOf adds nothing for them.
        CdFix = Cfg.CdFix.Where(kv => !Rules.PressStart.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
        Sigs = new Dictionary<string, GrayImage>();
        foreach (var kv in Cfg.Sigs2)
            try { Sigs[kv.Key] = MessageReader.SigUnpack(kv.Value); } catch { }
        // MessageReader.GyeokTpl is shared with the code that reads lines, so it is only changed
        // under its own lock. Only the last Rules.GyeokMax saved templates are kept.
        lock (MessageReader.GyeokTpl)
        {
            MessageReader.GyeokTpl.Clear();
            MessageReader.GyeokTpl.AddRange(Cfg.GyeokTpl.TakeLast(Rules.GyeokMax));
        }
    }

    // 스킬 목록이 바뀌어도 같은 이름 스킬의 진행 상태는 그대로 둠
    public void ReloadSkills()
    {
        // If the old list has two skills with the same name, only the first one's timers carry
        // over.
        var old = Skills.GroupBy(s => s.N).ToDictionary(g => g.Key, g => g.First());
        Skills = Cfg.Skills.Select(s =>
        {
            var sk = new Skill { N = s.N, Cd = s.Cd, Hk = s.Hk ?? "" };
            if (old.TryGetValue(s.N, out var o))
            {
                // Timers, buff and debuff ends, gyeok cut bookkeeping and a pending mana check
                // survive. Cd, N and Hk come fresh from the settings.
                sk.Until = o.Until; sk.Unk = o.Unk; sk.BuffUntil = o.BuffUntil; sk.DebuffUntil = o.DebuffUntil;
                sk.Du = o.Du; sk.GyCut = o.GyCut; sk.GyLast = o.GyLast; sk.Mk = o.Mk;
            }
            return sk;
        }).ToList();
        // Pending entries refer to skills by index, and the indices may have shifted.
        PendingList.Clear();
        CdFix = Cfg.CdFix.Where(kv => !Rules.PressStart.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    public void AddMana(double t, long v)
    {
        lock (ManaLock)
        {
            ManaHist.Add((t, v));
            // Only one sample is removed per call, which is enough because each call adds exactly
            // one.
            if (ManaHist.Count > 600) ManaHist.RemoveAt(0);
        }
    }

    /// <summary>
    /// Mana reading is active only when mana_region in the raw config is a JSON array.
    /// </summary>
    bool HasManaRegion => Cfg.Raw["mana_region"] is JsonArray;

    // 단축키 설정 창: 누른 키를 조합 이름으로 (조합키만 누르면 null)
    public string CaptureName(string n)
    {
        double now = Now();
        // A modifier alone returns null but records its time, so a key pressed within 0.5 seconds
        // still gets combined by ModsNow.
        if (KeyNames.ModOf(n) is string mod) { ModDown[mod] = now; return null; }
        var mods = ModsNow(n);
        if (mods.Count <= 0 || n == "esc") return n;
        // Modifiers come in KeyNames.ComboMods order, then the key. With Ctrl held and q pressed,
        // the result is "Ctrl+q". Esc is never combined.
        return string.Join("+", mods.Append(n));
    }

    public double CdOf(Skill sk) =>
        !R.Formula.ContainsKey(sk.N) && !R.PanelFirst ? sk.Cd + CdFix.GetValueOrDefault(sk.N) : sk.Cd;

    double WinOf(Skill sk) => R.WinOf(sk.N);

    /// <summary>
    /// A buff skill whose second buff flag is false has no confirming message. HandleKey starts it
    /// directly on the key press.
    /// </summary>
    bool IsBuffNoMsg(Skill sk) => R.Buff.TryGetValue(sk.N, out var b) && !b.msg;

    // 지금 눌려 있거나 0.5초 안에 눌린 조합키 (정해진 순서대로)
    List<string> ModsNow(string n)
    {
        // Modifiers pressed less than 0.5 seconds ago and not yet released still count, even when
        // the held state does not show them yet.
        var held = HeldModsFn();
        double now = Now();
        foreach (var m in KeyNames.ComboMods)
            if (!held.Contains(m.Kind) && now - ModDown.GetValueOrDefault(m.Kind, -9.0) < 0.5) held.Add(m.Kind);
        var order = KeyNames.ComboMods.Select(m => m.Kind).ToList();
        return held.OrderBy(order.IndexOf).ToList();
    }

    // 마력 회복 쿨타임: (최대 마력 x 초당 회복률) x (1 - 용력 감소/100)
    public double ManaCd(double? manaMan = null)
    {
        var max = Math.Max(0.0, manaMan ?? Cfg.ManaMan);
        int i = Cfg.Yong;
        int red = i >= 0 && i < Rules.YongRed.Length ? Rules.YongRed[i] : 0;
        // The maximum is clamped at 0, and an out-of-range Yong index means no reduction. The
        // result is at least 1 second, rounded to 0.1 with ties to even. With a 20% reduction, the
        // cooldown is max × ManaPerSec × 0.8.
        return Math.Round(Math.Max(1.0, max * Rules.ManaPerSec * (1 - red / 100.0)), 1, MidpointRounding.ToEven);
    }

    // 파티 마력 쿨타임: 게임 글로 맞춘 값이 있으면 그 값
    public double PartyCd(double? ownMana = null)
    {
        // A value already learned from a game message (CheomCd of at least 1) always wins.
        if (Cfg.CheomCd is double f && f >= 1.0) return Math.Round(f, 1, MidpointRounding.ToEven);
        // 파티원 마력: 설정에 적어 둔 값, 없으면 내 마력
        double man = Math.Max(0.0, Cfg.PartyManaMan);
        // ownMana is a raw screen number divided by 10000, the same scale ManaCd uses. For
        // example, 1,234,567 gives 123.4567, which becomes 123.5 after rounding and the 1-second
        // floor.
        if (man <= 0.0) man = ownMana is double om ? om / 10000.0 : Math.Max(0.0, Cfg.ManaMan);
        return Math.Round(Math.Max(1.0, man), 1, MidpointRounding.ToEven);
    }

    void SetManaCd(Skill sk, double t)      // 마력 회복: 키를 누른 순간 마력에서 쿨타임 계산
    {
        // ManaAt is queried only when a mana region exists.
        long? m = HasManaRegion ? ManaAt(t) : null;
        // Setting Mk hands the skill to WatchManaDrop, which looks for the real cast.
        if (HasManaRegion) sk.Mk = t;      // 숫자를 못 읽어도 실제 시전 확인은 시도한다
        if (m is long v)
        {
            // The raw number is scaled by 10000 so it is in the unit ManaCd multiplies by
            // Rules.ManaPerSec.
            sk.Cd = ManaCd(v / 10000.0);
            Dbg($"  {sk.N}: 누른 순간 마력 {Comma(v)} → 쿨타임 {G(sk.Cd)}초 (시전 순간을 찾으면 다시 맞춤)");
        }
        else
        {
            sk.Cd = ManaCd();              // 평소 마력으로 (마력 칸을 못 읽었으면 그림을 남김)
            if (HasManaRegion)
            {
                Dbg($"  {sk.N}: 마력 숫자를 못 읽음 → 평소 마력으로 쿨타임 {G(sk.Cd)}초");
                ManaFailSnap?.Invoke("마력못읽음");
            }
        }
    }

    // 실제 시전 확인: 누른 뒤 마력이 절반으로 떨어지는 순간을 찾으면 그 순간의 마력으로 쿨타임을 맞춘다
    void WatchManaDrop(double now)
    {
        foreach (var sk in Skills)
        {
            var k = sk.Mk;
            if (k == null) continue;
            double t = k.Value;
            List<(double T, long V)> seg;
            lock (ManaLock) seg = ManaHist.Where(x => x.T >= t - 0.3).ToList();
            (double T, long Before, long After)? hit = null;
            for (int j = 1; j < seg.Count; j++)
            {
                long b = seg[j - 1].V, a = seg[j].V;
                if (!(b > 0 && 0.42 <= (double)a / b && (double)a / b <= 0.58)) continue;
                long? after = j + 1 < seg.Count ? seg[j + 1].V : null;
                // The drop is the newest sample and is under 0.06 seconds old, so the code waits
                // for one more reading before deciding.
                if (after == null && now - seg[j].T < 0.06) break;   // 다음 독해를 기다림
                if (after == null || Math.Abs(after.Value - a) <= Math.Max(50.0, a * 0.05))
                { hit = (seg[j].T, b, a); break; }
            }
            if (hit == null)
            {
                // After ManaWatch seconds without a drop, the estimate from the key-time mana
                // stays in place.
                if (now - k.Value > ManaWatch)
                {
                    sk.Mk = null;
                    Dbg($"  {sk.N}: 마력이 절반 떨어지는 순간을 못 찾음 → 누른 순간 값 유지 ({G(sk.Cd)}초)");
                }
                continue;
            }
            sk.Mk = null;
            var h = hit.Value;
            double old = sk.Cd, cd = ManaCd(h.Before / 10000.0);
            // The StartAdj terms cancel, so a running timer is shifted by the difference between
            // the new and old cooldown. For example, Until of now+50 with old 60 and new 62 gives
            // now+52.
            if (now < sk.Until && old != cd) sk.Until = sk.Until + Rules.StartAdj - old + cd - Rules.StartAdj;
            sk.Cd = cd;
            Dbg($"  {sk.N}: 실제 시전 확인 (마력 {Comma(h.Before)} → {Comma(h.After)}, 키 뒤 {h.T - k.Value:0.00}초) → 쿨타임 {G(cd)}초");
        }
    }

    static string Comma(long v) => v.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
    static string G(double v) => v.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture);

    public long? ManaAt(double t)
    {
        // The snapshot taken at the key press is preferred when it is within 0.05 seconds of t.
        if (ManaKey is { } mk && Math.Abs(mk.T - t) < 0.05) return mk.V;
        lock (ManaLock)
        {
            for (int i = ManaHist.Count - 1; i >= 0; i--)
            {
                var (ht, v) = ManaHist[i];
                // Returns the newest sample at or before t + ManaScan, but only if it is less than
                // ManaWatch seconds older than t. An empty history gives null.
                if (ht <= t + ManaScan) return t - ht < ManaWatch ? v : null;  // 너무 오래된 곳이면 "지금"이 아님
            }
            return null;
        }
    }

    public void OnPress(string n)
    {
        double now = Now();
        // Missing entries read as 0. LastPress is updated before the auto-repeat check, so each
        // repeat pushes the 1-second window forward.
        double prev = LastPress.GetValueOrDefault(n, 0.0);
        LastPress[n] = now;
        if (Down.Contains(n) && now - prev < 1.0) return;   // 자동 반복
        Down.Add(n);

        // 조합키 자체
        if (KeyNames.ModOf(n) is string mod)
        {
            ModDown[mod] = now;
            // 조합키가 글자 키보다 늦게 눌린 경우: 보류한 글자 키를 조합으로 처리
            if (Defer is { } df && now - df.T <= Rules.ComboWin)
            {
                string combo = mod + "+" + df.K;
                if (Skills.Any(s => s.Hk == combo && s.Cd > 0))
                {
                    Defer = null;
                    Dbg($"키 {df.K} → 조합키가 {(now - df.T) * 1000:0}ms 늦게 들어와 {combo} 로 처리");
                    Held.Add(combo);
                    lock (_hkPress) { _hkPress[combo] = df.T; _hkPress.Remove(df.K); }
                    Q.Enqueue(("key", df.T, combo));
                }
            }
            // Modifiers never produce a queue item themselves.
            return;
        }

        string baseKey = n;
        var mods = ModsNow(n);                 // 눌린 조합키 (정해진 순서대로)
        // Keys pressed with the Windows key held are dropped after the modifiers have been looked
        // up.
        if (WinHeldFn()) return;               // 윈도우 조합은 게임과 무관
        if (mods.Count > 0) n = string.Join("+", mods.Append(baseKey));

        // 사냥 바로가기 키 — 실행은 HuntKey 가 함
        string hk = Cfg.Raw["hunt_hk"]?.GetValue<string>() ?? "";
        // The hunt shortcut fires only when exp_on is true. It is dropped while typing or when the
        // game is not in front.
        if (hk != "" && n == hk && Cfg.Raw["exp_on"]?.GetValue<bool>() == true)
        {
            if (GameOk() && !Typing) Q.Enqueue(("hunt", now, n));
            return;
        }

        // Only hotkeys with a positive cooldown count as skill keys here.
        bool sk = Skills.Any(s => s.Hk == n && s.Cd > 0);
        // 조합키와 함께 눌린 스킬 키는 그 스킬로 보지 않음 (연계 키)
        bool linked = mods.Count > 0 && !sk && Skills.Any(s => s.Hk == baseKey);
        if (linked)
        {
            Dbg($"키 {baseKey} 무시: {string.Join("+", mods)} 와 함께 눌림 (연계 키)");
            ComboIgn = ComboIgn.Where(x => now - x.T < 3.0)
                .Append((baseKey, now, mods.Any(m => m is "Shift" or "Ctrl" or "Alt"))).ToList();
            return;
        }
        if (sk)
        {
            // Runs before the foreground and typing checks. The press time and message watch
            // window are recorded even for keys that are then ignored.
            lock (_hkPress) _hkPress[n] = now;
            LastSkillKey = now;
            // A new window starts only after the old one ends. Clearing _okBase makes SampleFrame
            // rebuild its baseline of existing success lines.
            if (WatchUntil <= now) { WatchFrom = now; _okBase = null; }
            WatchUntil = Math.Max(WatchUntil, now + 6.5);
        }

        if (!GameOk()) { if (sk) Dbg($"키 {n} 무시: 게임 창이 맨 앞이 아님 (현재 {WinApi.FgExe()})"); return; }
        // Typing clears itself Rules.TypingSec after the later of TypingT and the last text key.
        if (Typing && now - Math.Max(TypingT, LastTxt == -99.0 ? 0.0 : LastTxt) > Rules.TypingSec)
        { Typing = false; Dbg("채팅 중 표시 자동 해제"); }
        if (Rules.ChatOpen.Contains(n) && mods.Count == 0 && !Typing)
        { Typing = true; TypingSoft = false; TypingT = now; Dbg($"{n} → 채팅 중 켜짐 (' 키로 채팅창 열기)"); return; }
        // Enter while not typing, within 4 seconds of a text key, counts as sending a message and
        // leaves typing off. Otherwise Enter turns typing on when it was off, Esc always turns it
        // off, and Enter while typing turns it off.
        if (n == "enter" || n == "esc")
        {
            if (n == "enter" && !Typing && now - LastTxt < 4.0)
                Dbg("enter → 방금 글자를 쳤으므로 채팅을 보낸 것으로 봄 (채팅 중 꺼짐 유지)");
            else { Typing = n == "enter" && !Typing; TypingSoft = false; Dbg($"{n} → 채팅 중 {(Typing ? "켜짐" : "꺼짐")}"); }
            TypingT = now; return;
        }
        // The last key of each skill hotkey. A letter A to Z outside this set counts as a text
        // key.
        var skHks = new HashSet<string>(Skills.Where(x => x.Hk != "").Select(x => x.Hk.Split('+')[^1]));
        if (mods.Count == 0 && (Rules.TxtKeys.Contains(n) || (n.Length == 1 && n[0] >= 'A' && n[0] <= 'Z' && !skHks.Contains(n))))
        {
            LastTxt = now;
            TxtHist = TxtHist.Where(x => now - x.T < 10.0).Append((now, n)).ToList();
            TxtT = TxtT.Where(x => now - x.T < Rules.TxtWin).Append((now, n)).ToList();
            if (Typing) { TypingT = now; return; }
            // Typing starts after Rules.TxtN distinct text keys within Rules.TxtWin, or at once
            // for any Rules.TxtKeys key. The "txt" item makes Tick pull back tentative starts made
            // just before.
            if (TxtT.Select(x => x.N).Distinct().Count() >= Rules.TxtN || Rules.TxtKeys.Contains(n))
            {
                Typing = true; TypingSoft = true; TypingT = now;
                Q.Enqueue(("txt", now, n)); Dbg($"키 {n}: 스킬이 아닌 글자 키가 이어져 채팅 중으로 봄");
            }
            return;
        }
        if (Typing)
        {
            // A skill key pressed while typing is still sent as "ckey", and its time goes into
            // TypIgn. A skill message right after it proves the user was not chatting.
            if (sk) { TypIgn = now; Q.Enqueue(("ckey", now, n)); }  // 무시한 키지만 채팅이 아니었음을 알아보는 근거
            return;
        }

        if (sk) LastSkillKeyOk = now;
        Held.Add(n);
        // 마력 계산식 스킬 키를 누르는 순간 마력을 잰다
        if (HasManaRegion && ManaNow != null && Skills.Any(s => R.Formula.GetValueOrDefault(s.N) == "mana"
            && s.Hk != "" && (s.Hk == n || s.Hk.EndsWith("+" + n))))
        {
            try { if (ManaNow() is long mv) ManaKey = (now, mv); } catch { }
        }
        // 조합의 끝 키로도 쓰이는 키 — 조합키가 늦게 들어올 수 있으니 보류
        if (!n.Contains('+') && Skills.Any(s => s.Hk.EndsWith("+" + n)))
        {
            Defer = (now, n); return;
        }
        Q.Enqueue(("key", now, n));
    }

    public void OnRelease(string n)
    {
        Down.Remove(n);
        // Removing the modifier's time means ModsNow stops counting it once it is up. The next
        // line drops every held combo that used this key.
        if (KeyNames.ModOf(n) is string mod) ModDown.Remove(mod);
        Held.RemoveWhere(h => h == n || h.EndsWith("+" + n));
    }
}
