/*
 * Reads the chat area picture, finds the lines that are new since the last frame, and turns them
 * into queued message events. Success lines are deduplicated by shape for 3 seconds. During the
 * watch window after a skill key, they are also found by comparing against a baseline of older
 * success lines. The remaining methods are helpers for Tick. They find and shorten the gyeok
 * skill, judge nearby key presses, undo tentative starts, assign success messages that have no
 * pending key, learn cooldown corrections, and read the seconds from failure lines on a background
 * task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Misazo;

// 채팅 창 줄 읽기와 글 판정: 새 줄 찾기, 힐격 글, 못 씀 글의 숫자 읽기
public sealed partial class Engine
{
    /// <summary>
    /// SampleFrame's count fallback skips a kind that was emitted less than 0.5 seconds ago.
    /// </summary>
    readonly Dictionary<string, double> _lastEmit = new();        // 줄 비교로 이벤트를 냈을 때 (개수 비교와 중복 방지)
    readonly List<((byte[] Sig, int W, GrayImage Nm) S, double T)> _okSeen = new(); // 최근 3초 안의 '외웠습니다' 줄
    /// <summary>
    /// Null outside a watch window. It is built once per window from _okSeen and grows as new
    /// success lines are emitted.
    /// </summary>
    List<(byte[] Sig, int W, GrayImage Nm)> _okBase;     // 살피는 구간 전부터 있던 '외웠습니다' 줄
    readonly List<((byte[] Sig, int W, GrayImage Nm) S, double T)> _recentOk = new();  // 처리한 '외웠습니다' 줄 (3초 안 중복 제거)
    List<LineInfo> _prev;                                // 지난번에 읽은 줄
    /// <summary>
    /// Keyed by skill index. FailRivals uses it to skip skills whose recent press already has a
    /// failure message explaining it.
    /// </summary>
    readonly Dictionary<int, MsgEvent> _lastFail = new();

    static (byte[] Sig, int W, GrayImage Nm) OkShape(LineInfo L) => (L.Sig, L.TextWidth, L.NameSig);
    /// <summary>
    /// A press that started a tentative cooldown, or that had at most 1 second left when pressed,
    /// is the likely owner of a success message.
    /// </summary>
    static bool Fresh(Pending q) => q.Tent != null || q.Left <= 1.0;

    /// <summary>
    /// Mean absolute byte difference over the shared length, divided by a's length. For example,
    /// [10,20] against [13,18] gives (3+2)/2 = 2.5. If b is shorter, a's extra bytes add nothing to
    /// the sum.
    /// </summary>
    static double SigDiff(byte[] a, byte[] b)
    {
        int n = Math.Min(a.Length, b.Length);
        long sum = 0;
        for (int i = 0; i < n; i++) sum += Math.Abs(a[i] - b[i]);
        return (double)sum / Math.Max(1, a.Length);
    }

    static bool SameOk((byte[] Sig, int W, GrayImage Nm) a, (byte[] Sig, int W, GrayImage Nm) b)
    {
        if (SigDiff(a.Sig, b.Sig) >= 12.0 || Math.Abs(a.W - b.W) > 3) return false;
        // If either side has no name shape, the glyph and width checks alone decide.
        return a.Nm == null || b.Nm == null || MessageReader.SigScore(a.Nm, b.Nm) >= 0.8;
    }

    void EmitOk(double t0, (byte[] Sig, int W, GrayImage Nm) g, string how)
    {
        // The same shape seen again within 3 seconds is not a new message. This covers a line
        // reported by both the baseline path and the line-comparison path.
        if (_recentOk.Any(x => SameOk(g, x.S) && t0 - x.T < 3.0)) return;
        _recentOk.RemoveAll(x => t0 - x.T >= 3.0);
        _recentOk.Add((g, t0));
        if (how != "줄 비교") Dbg("  (외웠습니다를 " + how + " 방법으로 찾음)");
        Q.Enqueue(("msg", t0, ("ok", g.Nm)));
    }

    /// <summary>
    /// With _prev null, the next SampleFrame only refreshes the success-line bookkeeping and emits
    /// nothing from line comparison.
    /// </summary>
    public void ForgetFrame() => _prev = null;

    public void SampleFrame(double t0, RgbImage img)
    {
        var lines = MessageReader.ReadLines(img);
        // Count keeps the number of chat lines read in the latest frame.
        Count = lines.Count;
        var oks = lines.Where(L => L.Kind == "ok").Select(OkShape).ToList();
        _okSeen.RemoveAll(x => t0 - x.T >= 3.0);
        foreach (var g in oks) _okSeen.Add((g, t0));
        if (WatchUntil > t0)
        {
            // 살피는 구간에서는 전부터 있던 줄과 다른 '외웠습니다' 줄을 새 글로 봄
            _okBase ??= _okSeen.Where(x => x.T < WatchFrom).Select(x => x.S).ToList();
            var left = _okBase.ToList();
            foreach (var g in oks)
            {
                // Each current line uses up one matching baseline entry. For example, with two
                // identical baseline lines and three such lines now, exactly one is new. The new
                // line joins the baseline so it is not emitted again.
                int h = left.FindIndex(b => SameOk(g, b));
                if (h >= 0) left.RemoveAt(h);
                else { _okBase.Add(g); EmitOk(t0, g, "보완"); }
            }
        }
        else if (_okBase != null) _okBase = null;

        if (_prev != null)
        {
            var prev = _prev;
            var emitted = new HashSet<string>();
            // 지난번 줄의 끝부분과 이번 줄의 앞부분이 같으면 그 뒤가 새 줄
            for (int k = 0; k <= lines.Count; k++)
            {
                int same = lines.Count - k;
                if (same > prev.Count) continue;
                bool match = true;
                for (int n = 0; n < same && match; n++)
                {
                    var o = prev[prev.Count - same + n];
                    if (SigDiff(lines[n].Sig, o.Sig) >= 12.0 || Math.Abs(lines[n].TextWidth - o.TextWidth) > 3) match = false;
                }
                if (!match) continue;
                if (t0 - LastSkillKey < 8.0)
                    for (int p = same; p < lines.Count; p++)
                        Dbg($"  새 줄 판정={lines[p].Kind ?? "None"} 점수={{{string.Join(", ", lines[p].Scores.Select(kv => $"'{kv.Key}': {kv.Value}"))}}} 높이={lines[p].Height} 폭={lines[p].TextWidth}");
                for (int r = same; r < lines.Count; r++)
                {
                    if (OnLine != null)
                    {
                        // The crop rows are clamped to the image, and bottom is never above top.
                        int top = Math.Clamp(lines[r].Top, 0, img.Height);
                        int bottom = Math.Clamp(lines[r].Bottom + 1, top, img.Height);
                        OnLine(t0, img.Crop(0, top, img.Width, bottom), lines[r]);
                    }
                    string kind = lines[r].Kind;
                    // Gyeok lines go to Tick as hits and emit no other message.
                    if (kind == "gyeok") { Q.Enqueue(("gyeok", t0, null)); continue; }
                    // While a reducible gyeok skill is running and no built-in template exists,
                    // success lines are offered to the text recognizer to learn the gyeok message
                    // shape.
                    if (kind == "ok" && lines[r].FailCrop != null && GyeokLearning(t0)) GyeokLearn(t0, lines[r].FailCrop);
                    if (kind == null) continue;
                    emitted.Add(kind);
                    _lastEmit[kind] = t0;
                    if (kind == "ok") EmitOk(t0, OkShape(lines[r]), "줄 비교");
                    else Q.Enqueue(("msg", t0, (kind, kind == "fail" ? lines[r].FailCrop : null)));
                }
                // 스킬 키 뒤에 줄이 한꺼번에 많이 올라오면 대량 처치 글로 봄
                if (lines.Count - same < Math.Max(3, lines.Count - 1) || !(t0 - LastSkillKey >= 0) || !(t0 - LastSkillKey < Rules.FloodWin)
                    || emitted.Overlaps(new[] { "ok", "fail", "miss" }))
                    break;
                Q.Enqueue(("msg", t0, ("flood", (GrayImage)null)));
                LastFloodT = t0;
                break;
            }
            // 줄 비교로 못 잡았어도 종류별 줄 개수가 늘면 새 글로 봄
            foreach (var kd in new[] { "ok", "fail", "miss", "buffon", "buffoff" })
            {
                // The fallback fires when a kind's line count grew without line comparison
                // emitting it, and that kind was last emitted more than 0.5 seconds ago. For "ok",
                // oks is not empty because the count rose.
                if (emitted.Contains(kd) || lines.Count(x => x.Kind == kd) <= prev.Count(x => x.Kind == kd)
                    || t0 - _lastEmit.GetValueOrDefault(kd, 0.0) <= 0.5) continue;
                if (kd == "ok") EmitOk(t0, oks[^1], "개수");
                else
                {
                    GrayImage crop = kd == "fail" ? lines.LastOrDefault(x => x.Kind == "fail")?.FailCrop : null;
                    Q.Enqueue(("msg", t0, (kd, crop)));
                }
            }
        }
        // This frame becomes the base for the next comparison.
        _prev = lines;
    }

    // 힐격으로 줄일 수 있는 도사 파력무참'극 (쓴 시각)
    (Skill Sk, double Cast) GyeokSk(double now)
    {
        foreach (var sk in Skills)
        {
            // Only a gyeok skill that is still cooling qualifies.
            if ((sk.N != Rules.GyeokName && sk.N != Rules.GyeokOld) || sk.Until <= now) continue;
            // The recorded cut belongs to the current run only if GyLast still equals Until. Any
            // restart drops it.
            double cut = sk.GyLast == sk.Until ? sk.GyCut : 0.0;
            // Adding the cut back rebuilds the press time. The skill qualifies if that time is no
            // more than 0.5 seconds in the future, more than GyeokMinLeft remains, and the total
            // cut is still below GyeokMaxCut.
            double cast = sk.Until + cut + Rules.StartAdj - CdOf(sk);
            if (now - cast >= -0.5 && sk.Until + Rules.StartAdj - now > Rules.GyeokMinLeft + 0.05 && cut < Rules.GyeokMaxCut - 1e-6)
                return (sk, cast);
        }
        return (null, 0.0);
    }

    bool GyeokLearning(double now)
    {
        int n;
        lock (MessageReader.GyeokTpl) n = MessageReader.GyeokTpl.Count;
        // Learning is allowed only when there is no built-in template, fewer than GyeokMax are
        // stored, fewer than 60 tries have been made, and a reducible gyeok skill is running.
        return Rules.GyeokBuiltin.Count == 0 && n < Rules.GyeokMax && _gyeokTries < 60 && GyeokSk(now).Sk != null;
    }

    // 힐격 글 모양 배우기: 글자를 읽어 힐격 글이면 모양을 넘김
    void GyeokLearn(double t, GrayImage crop)
    {
        // At most one recognition runs at a time, and attempts are at least 0.5 seconds apart.
        // Each attempt counts toward the 60-try limit even if it finds nothing.
        if (_gyeokBusy || t - _gyeokTryT < 0.5) return;
        _gyeokBusy = true;
        _gyeokTryT = t;
        _gyeokTries++;
        void Run()
        {
            try
            {
                var (tpl, text) = Ocr.GyeokTail(crop);
                // A found template is queued as "gyeok_tpl". Tick stores it and counts that line
                // as a hit.
                if (tpl != null) { Q.Enqueue(("gyeok_tpl", t, tpl)); return; }
                if (text != "") Dbg("  격 글 찾기: 다른 글 (" + text.Substring(0, Math.Min(40, text.Length)) + ")");
            }
            finally { _gyeokBusy = false; }
        }
        // The recognizer runs on a worker task unless RunBackground is off. In that case it runs
        // inline.
        if (RunBackground) { Task.Run(Run); return; }
        Run();
    }

    void GyeokHit(double t)
    {
        // Counted even when no skill can be shortened, because the 60-second watch only asks
        // whether any gyeok line was read.
        GyeokSince++;
        var sk = GyeokSk(t).Sk;
        if (sk == null) return;
        double floor = t + Rules.GyeokMinLeft - Rules.StartAdj;
        double cut = sk.GyLast == sk.Until ? sk.GyCut : 0.0;
        // Each hit removes at most GyeokStep seconds, and never more than what remains of
        // GyeokMaxCut. It never takes the bar below GyeokMinLeft from now. For example, with a
        // step of 5 and 3 seconds of cut left, Until drops by 3.
        double until = Math.Max(floor, sk.Until - Math.Min(Rules.GyeokStep, Rules.GyeokMaxCut - cut));
        if (until < sk.Until)
        {
            sk.GyCut = cut + (sk.Until - until);
            sk.Until = until;
            // Recording GyLast ties the accumulated cut to this Until value.
            sk.GyLast = until;
            Dbg($"  힐격 → {sk.N} 남은 딜레이 {Math.Max(0.0, until - Now()):0.0}초 ({Rules.GyeokStep:0}초 줄임)");
        }
        Telemetry.Count(sk.N, "gyeok");
    }

    // 쿨타임 없는 스킬 키가 방금 눌렸는지
    bool FreeKeyNear(int k, double t)
    {
        // Compares final keys only, so the skill's own key and any combo sharing it are not
        // counted.
        string own = k >= Skills.Count ? "" : Skills[k].Hk.Split('+')[^1];
        foreach (var o in Skills)
        {
            // Only hotkeys of skills with no cooldown and no buff entry count.
            if (o.Hk == "" || o.Cd > 0 || R.Buff.ContainsKey(o.N)) continue;
            string key = o.Hk.Split('+')[^1];
            if (key == own) continue;
            double d = t - LastPress.GetValueOrDefault(key, -99.0);
            // A press from 0.1 seconds after t to 1 second before it counts as near.
            if (d >= -0.1 && d <= 1.0) return true;
        }
        return false;
    }

    // 다른 키(이동 키, 조합키 제외)가 방금 눌렸는지
    bool OtherKeyNear(int k, double t, double within = 1.0)
    {
        // Moves, modifiers and the skill's own final key are ignored. Any exception counts as a
        // nearby press.
        string own = k >= Skills.Count ? "" : Skills[k].Hk.Split('+')[^1];
        try
        {
            foreach (var kv in LastPress.ToArray())
            {
                if (kv.Key == own || MoveKeys.Contains(kv.Key) || KeyNames.ModOf(kv.Key) != null) continue;
                double d = t - kv.Value;
                if (d >= -0.1 && d <= within) return true;
            }
        }
        catch { return true; }
        return false;
    }

    // 같은 때 눌린, 쿨타임 중인 다른 스킬 (못 씀 글이 그 스킬 것일 수 있음)
    List<Skill> FailRivals(int k, double t)
    {
        var list = new List<Skill>();
        for (int i = 0; i < Skills.Count; i++)
        {
            var o = Skills[i];
            if (i == k || o.Cd <= 0 || o.Hk == "") continue;
            double p;
            lock (_hkPress) p = _hkPress.GetValueOrDefault(o.Hk, -99.0);
            // Only skills pressed from 0.6 seconds before the message to 0.1 seconds after it
            // qualify.
            if (p < t - 0.6 || p > t + 0.1) continue;
            // A skill whose last failure message came at or after its press is already explained.
            if (_lastFail.TryGetValue(i, out var lf) && lf.T >= p - 0.1) continue;
            // The failure may be the rival's if its state is unknown, or if it was already cooling
            // from a cast more than 0.05 seconds before its press.
            if (o.Unk || (o.Until > t && o.Until + Rules.StartAdj - CdOf(o) < p - 0.05)) list.Add(o);
        }
        return list;
    }

    void Revert(Pending pd)
    {
        // Only a pending that started a tentative cooldown has anything to restore.
        if (pd.Tent is not { } tent || pd.K >= Skills.Count) return;
        var sk = Skills[pd.K];
        sk.Until = tent.Until;
        sk.Unk = tent.Unk;
        sk.DebuffUntil = tent.DebuffUntil;
        foreach (var q in PendingList)
            if (q.K == pd.K && q.T > pd.T) q.Left = Math.Max(0.0, tent.Until - q.T);
        Dbg("  (임시 쿨타임 되돌림: " + sk.N + ")");
    }

    // 확률 실패 스킬: 쿨타임은 그대로 돎
    bool KeepChance(Pending pd)
    {
        if (pd.K >= Skills.Count) return false;
        var sk = Skills[pd.K];
        // Only Rules.Chance skills with a cooldown keep running after a failure.
        if (!Rules.Chance.Contains(sk.N) || sk.Cd <= 0) return false;
        sk.Unk = false;
        sk.Until = pd.T + CdOf(sk) - Rules.StartAdj;
        Dbg("  → " + sk.N + " 확률 실패로 봄: 쿨타임은 그대로 돎 (버프 표시 없음)");
        return true;
    }

    void StartBuff(Skill sk, double t0)
    {
        // Only buffs whose second flag is true start from a confirmed cast. The others start on
        // the key press in HandleKey.
        if (R.Buff.TryGetValue(sk.N, out var b) && b.msg)
        {
            sk.BuffUntil = t0 + b.dur;
            Dbg($"  → {sk.N} 버프 시작 ({(int)b.dur}초)");
        }
    }

    // 기다리는 키 없이 뜬 '외웠습니다' 글: 방금 무시한 키나 이름 모양으로 스킬을 찾음
    void OrphanOk(MsgEvent e, double now)
    {
        bool Ready(Skill sk) => sk.Cd > 0 && now >= sk.Until - 1.0;
        GrayImage sig = e.Sig;
        // Name shapes narrower than 20 pixels are not trusted for matching.
        if (sig != null && sig.Width < 20) sig = null;
        foreach (var h in Skills)
        {
            // A message near a no-cooldown skill's key press belongs to that skill and is ignored,
            // unless its name shape clearly says otherwise.
            if (h.Hk == "" || h.Cd != 0 || R.Buff.ContainsKey(h.N)) continue;
            double d = e.T - LastPress.GetValueOrDefault(h.Hk.Split('+')[^1], -99.0);
            if (d >= -0.1 && d <= 1.0 && (sig == null || !Sigs.ContainsKey(h.N) || MessageReader.SigScore(sig, Sigs[h.N]) >= Rules.SigThr))
                return;   // 쿨타임 없는 스킬의 글
        }
        Skill hit = null;
        double t0 = e.T;
        string why = "";
        for (int j = ComboIgn.Count - 1; j >= 0 && hit == null; j--)
        {
            var (key, kt, modHeld) = ComboIgn[j];
            // Ignored combo presses count if they came 0.1 seconds after the message up to
            // ImmSec+0.3 seconds before it, newest first.
            if (e.T - kt < -0.1 || e.T - kt > Rules.ImmSec + 0.3) continue;
            foreach (var o in Skills)
            {
                if (o.Hk != key || !Ready(o)) continue;
                if (sig != null && Sigs.ContainsKey(o.N) && MessageReader.SigScore(sig, Sigs[o.N]) < Rules.SigThr) continue;
                // If Shift, Ctrl or Alt was held, a name-shape match is required, because the
                // press was likely a different action.
                if (modHeld && (sig == null || !Sigs.ContainsKey(o.N))) continue;
                hit = o; t0 = kt; why = "방금 무시했던 키 " + key;
                break;
            }
        }
        if (hit == null && sig != null)
        {
            foreach (var o in Skills)
            {
                string key = o.Hk.Split('+')[^1];
                if (key == "" || !Ready(o) || !Sigs.ContainsKey(o.N)) continue;
                double p = LastPress.GetValueOrDefault(key, -99.0);
                // The last resort needs a strong 0.9 shape match and a press of the skill's final
                // key within ImmSec+0.6 seconds.
                if (e.T - p >= -0.1 && e.T - p <= Rules.ImmSec + 0.6 && MessageReader.SigScore(sig, Sigs[o.N]) >= 0.9)
                {
                    hit = o; t0 = p; why = "방금 누른 " + key + " · 글의 이름 모양 일치";
                    break;
                }
            }
        }
        if (hit == null) { Dbg("  눌린 키 없는 '외웠습니다' 글: 어느 스킬인지 몰라 무시"); return; }
        hit.Unk = false;
        // The cooldown runs from the key time found, not from the message time.
        hit.Until = t0 + CdOf(hit) - Rules.StartAdj;
        StartBuff(hit, t0);
        Dbg($"  → {hit.N} 쿨타임 시작 (외웠습니다 확인, {why})");
    }

    // 못 씀 글의 남은 초로 실제 쿨타임 보정값을 배움
    void LearnCd(Skill sk, double t, int sec)
    {
        // Skips skills whose cooldown comes from the panel, a formula, press rules or gyeok cuts.
        // Also skips short skills and skills that never started.
        if (R.PanelFirst || R.Formula.ContainsKey(sk.N) || Rules.PressStart.Contains(sk.N) || sk.N == Rules.GyeokName || sk.N == Rules.GyeokOld
            || sk.Cd < Rules.ResyncMinCd || sk.Until <= 0) return;
        double cast = sk.Until + Rules.StartAdj - CdOf(sk);
        double since = t - cast;
        // The message must come after the rebuilt cast time and no more than 3 seconds past the
        // full cooldown.
        if (!(since > 0) || !(since <= CdOf(sk) + 3)) return;
        // Taking the real remaining time to lie between sec−1 and sec gives a range for the
        // correction. For example, Cd 30, since 10.2 and sec 20 give −0.8 to 0.2.
        double lo = since + sec - 1 - sk.Cd, hi = since + sec - sk.Cd;
        if (lo > Rules.CdFixLim(sk.Cd) || hi < -Rules.CdFixLim(sk.Cd)) return;
        var book = Cfg.CdLearn;
        // A new sample range that misses the stored one by more than 0.25, or a changed listed
        // cooldown, starts over with one observation. Otherwise the ranges are intersected. If
        // they cross, both ends collapse to the midpoint.
        if (!book.TryGetValue(sk.N, out var en) || en.Cd != sk.Cd || Math.Max(en.Lo, lo) > Math.Min(en.Hi, hi) + 0.25)
            en = new CdLearnEntry { Cd = sk.Cd, Lo = lo, Hi = hi, N = 1 };
        else
        {
            en = new CdLearnEntry { Cd = sk.Cd, Lo = Math.Max(en.Lo, lo), Hi = Math.Min(en.Hi, hi), N = en.N + 1 };
            if (en.Lo > en.Hi) en.Lo = en.Hi = (en.Lo + en.Hi) / 2;
        }
        book[sk.N] = en;
        // After Rules.CdLearnN agreeing observations with a range at most 1 second wide, the
        // midpoint is rounded to 0.01. Values under 0.3 become 0. For example, 0.4 to 1.0 gives
        // 0.7.
        if (en.N >= Rules.CdLearnN && en.Hi - en.Lo <= 1)
        {
            double fix = Math.Round((en.Lo + en.Hi) / 2, 2, MidpointRounding.ToEven);
            if (Math.Abs(fix) < 0.3) fix = 0;
            double old = CdFix.GetValueOrDefault(sk.N);
            // Changes under 0.2 seconds are not applied.
            if (Math.Abs(fix - old) >= 0.2)
            {
                if (fix != 0) CdFix[sk.N] = fix; else CdFix.Remove(sk.N);
                Cfg.CdFix = new Dictionary<string, double>(CdFix);
                Dbg($"  → {sk.N} 실제 쿨타임을 {sk.Cd + fix:0.0}초로 배움 (목록 {sk.Cd:0.##}초, 보정 {fix:+0.00;-0.00}초, {en.N}번 확인)");
                Telemetry.Event("cdfix", new Dictionary<string, object> { ["skill"] = sk.N, ["cd"] = sk.Cd, ["fix"] = fix, ["old"] = old, ["n"] = en.N });
            }
        }
        // Saves on every accepted observation so the growing evidence survives a restart.
        Save?.Invoke();
    }

    // 못 씀 글의 「N초 후」 숫자를 읽어 resync 로 넘김
    void ResyncFromFail(int k, MsgEvent e)
    {
        GrayImage crop = e.Sig;
        var sk = Skills[k];
        // Party-formula skills are read even when short, because their real cooldown is learned
        // from the number.
        bool tooShort = sk.Cd < Rules.ResyncMinCd && R.Formula.GetValueOrDefault(sk.N) != "party";
        if (crop == null || tooShort || !Cfg.ResyncOcr) return;
        lock (_resyncBusy)
        {
            // If a read for this skill is already running, the new message is not read.
            if (_resyncBusy.Contains(sk.N)) return;
            _resyncBusy.Add(sk.N);
        }
        double tMsg = e.T, cd = sk.Cd;
        string name = sk.N;
        void Run()
        {
            try
            {
                int? sec = FailNum.Read(crop, Dbg);
                // Numbers outside 1 to max are rejected. Max is an hour for party skills,
                // otherwise the cooldown plus Rules.CdFixMax plus 2.
                double max = R.Formula.GetValueOrDefault(name) == "party" ? 3600.0 : cd + Rules.CdFixMax + 2.0;
                if (sec is int s && s > 0 && s <= max)
                {
                    // The index and the name are both sent so HandleResync can detect a changed
                    // skill list.
                    Q.Enqueue(("resync", tMsg, (k, name, s)));
                    return;
                }
                Dbg($"  {name}: 남은 시간 글자를 못 읽음 ({sec?.ToString() ?? "None"})");
            }
            finally
            {
                lock (_resyncBusy) _resyncBusy.Remove(name);
            }
        }
        if (RunBackground) { Task.Run(Run); return; }
        Run();
    }
}
