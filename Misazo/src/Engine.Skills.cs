/*
 * Decides which skills the skill panel governs, and writes panel-decided times back over other
 * changes. Also loads learned panel name images and cleans them up once. Skill keys are handled in
 * two modes. HandleKeyPanel starts a cooldown on the press when the panel is the judge and lets
 * the panel confirm or undo it. HandleKey records pending presses that Tick pairs with chat
 * messages, sometimes starting a tentative cooldown. HandleResync applies the seconds read from a
 * failure message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Misazo;

// 스킬 키 처리와 게임 패널로 정하는 쿨타임
public sealed partial class Engine
{
    public bool PanelOn;              // 게임 화면 읽기 스위치
    /// <summary>
    /// Panel ownership lapses when no line has been seen for this long. Tick also drops unmatched
    /// message events after this many seconds.
    /// </summary>
    public const double PanelAliveSec = 20.0;

    /// <summary>게임 화면으로 쿨타임을 정하는 스킬 (도사 파력무참'극 포함)</summary>
    bool PanelSpecial(Skill sk) =>
        !R.KeyFixed.Contains(sk.N) &&
        (R.PanelFirst || R.Formula.ContainsKey(sk.N) || Rules.PressStart.Contains(sk.N) ||
         sk.N == Rules.GyeokName || sk.N == Rules.GyeokOld);
    /// <summary>줄 이름을 아는 스킬이 게임 패널에 나온 적이 있고 패널이 살아 있으면 true.
    /// 이때는 계산식 대신 게임 패널의 시각을 따름.</summary>
    public bool PanelOwned(Skill sk)
    {
        if (!PanelOn || sk.Cd <= 0 || !PanelSpecial(sk)) return false;
        if (!_panel.TryGetValue(sk.N, out var st) || !st.Ever || Now() - _panelSeenT > PanelAliveSec) return false;
        // Built-in images count at once. Learned ones are checked under PanelNames' lock, since
        // PanelNamesCopy snapshots them for another thread.
        if (PanelReader.HasBuiltin(sk.N)) return true;
        lock (PanelNames) return PanelNames.ContainsKey(sk.N);
    }

    /// <summary>게임 패널이 정한 스킬의 시각을 패널 값으로 되돌림</summary>
    void PanelRestore()
    {
        // Called at the start of HandlePanel and the end of Tick, so changes in between do not
        // survive for owned skills.
        if (!PanelOn) return;
        foreach (var sk in Skills)
        {
            if (!_panel.TryGetValue(sk.N, out var st)) continue;
            bool owned = PanelOwned(sk);
            // On the switch to panel control, the current Until is taken as the panel value
            // instead of being overwritten.
            if (owned && !st.Owned) st.PUntil = sk.Until;      // 이제 막 패널이 정하게 됨
            st.Owned = owned;
            if (owned && (sk.Until != st.PUntil || sk.Unk))
            { sk.Until = st.PUntil; sk.Unk = false; }
        }
    }

    // ---------- 줄 이름 모양 불러오기 ----------

    /// <summary>GUI 읽기 스레드가 훑을 스냅샷</summary>
    public Dictionary<string, List<GrayImage>> PanelNamesCopy()
    { lock (PanelNames) return PanelNames.ToDictionary(k => k.Key, k => k.Value.ToList()); }

    public void LoadPanelNames()
    {
        lock (PanelNames)
        {
            PanelNames.Clear();
            if (Cfg.Raw["panel_names"] is JsonObject pn)
                foreach (var kv in pn)
                    try
                    {
                        // Malformed entries are skipped, and that skill relearns its image.
                        if (kv.Value is JsonArray arr && arr.Count > 0)
                            PanelNames[kv.Key] = new List<GrayImage> { PanelReader.FromRows(arr.Select(x => x.GetValue<string>()).ToList()) };
                    }
                    catch { }
            // 배운 이름 모양이 다른 스킬 것과 사실상 같으면 둘 다 지움
            if (!Cfg.Raw.ContainsKey("panel_fix1"))
            {
                // The flag goes into Cfg.Raw before the check so the check runs once. Save is
                // called only if images were removed.
                Cfg.Raw["panel_fix1"] = 1;
                var names = PanelNames.Keys.ToList();
                var bad = new HashSet<string>();
                for (int i = 0; i < names.Count; i++)
                    for (int j = i + 1; j < names.Count; j++)
                    {
                        var ma = PanelNames[names[i]][0]; var mb = PanelNames[names[j]][0];
                        // Two images count as the same when their widths differ by 6 or less, both
                        // listed cooldowns are within 3 seconds, and Score is at least 0.62. Both
                        // are removed.
                        if (Math.Abs(ma.Width - mb.Width) <= 6 && DbCd(names[i]) is double ca && DbCd(names[j]) is double cb
                            && Math.Abs(ca - cb) <= 3 && PanelReader.Score(ma, mb) >= 0.62) { bad.Add(names[i]); bad.Add(names[j]); }
                    }
                foreach (var n in bad)
                {
                    PanelNames.Remove(n);
                    (Cfg.Raw["panel_names"] as JsonObject)?.Remove(n);
                    Dbg($"게임 패널: {n} 의 배운 이름 모양이 다른 스킬 것과 닮아 지움 (다시 배움)");
                }
                if (bad.Count > 0) Save?.Invoke();
            }
            // Under PanelFirst, every learned image is cleared once and Save always runs.
            if (R.PanelFirst && !Cfg.Raw.ContainsKey("panel_fix3")) { Cfg.Raw["panel_fix3"] = 1; if (PanelNames.Count > 0) { Dbg($"게임 패널: 배운 이름 모양 {PanelNames.Count}개를 지움 (읽는 방식이 바뀌어 다시 배움)"); PanelNames.Clear(); Cfg.Raw.Remove("panel_names"); } Save?.Invoke(); }
            if (!Cfg.Raw.ContainsKey("panel_fix2"))
            {
                Cfg.Raw["panel_fix2"] = 1;
                var drop = new List<string>();
                foreach (var kv in PanelNames)
                {
                    if (PanelReader.HasBuiltin(kv.Key)) { drop.Add(kv.Key); continue; }   // 내장 견본을 쓰면 없어도 됨
                    var top = PanelReader.NameScores(kv.Value[0], null).OrderByDescending(x => x.Item2).FirstOrDefault();
                    // Dropped when the best NameScores match with no learned set is a different
                    // skill at 0.9 or more.
                    if (top.Item1 != null && top.Item1 != kv.Key && top.Item2 >= 0.9) drop.Add(kv.Key);   // 다른 스킬 줄 모양이었음
                }
                foreach (var n in drop)
                {
                    PanelNames.Remove(n);
                    (Cfg.Raw["panel_names"] as JsonObject)?.Remove(n);
                    Dbg($"게임 패널: {n} 의 배운 이름 모양을 지움 (내장 견본을 쓰거나, 다른 스킬 줄 모양이었음)");
                }
                if (drop.Count > 0) Save?.Invoke();
            }
        }
    }

    static double? DbCd(string name)
    {
        // Returns the cooldown of the first entry with this name in any job's db list.
        foreach (var j in Rules.Root["jobs"].AsObject())
            if (j.Value?["db"] is JsonArray a)
                foreach (var s in a)
                    if (s?["n"]?.GetValue<string>() == name) return s["cd"].GetValue<double>();
        return null;
    }

    /// <summary>게임 패널로만 판정하는 중 (최근 1.5초 안에 패널을 읽었음)</summary>
    public bool PanelOnly => R.PanelFirst && PanelOn && Now() - _panelReadT <= 1.5;

    /// <summary>채팅 중 표시를 풀고, 그동안 무시한 스킬 키를 다시 처리함</summary>
    void ChatOffPanel(string why)
    {
        Typing = false;
        Dbg($"  채팅 중 표시 풀림: {why}");
        // Ignored skill keys from the last 1.5 seconds are replayed with their original press
        // times.
        var rec = _ckeys.Where(c => Now() - c.T <= 1.5).ToList();
        _ckeys.Clear();
        foreach (var (t, k) in rec) HandleKeyPanel(t, k);
    }

    /// <summary>스킬 키를 바로 시작으로 봄: 줄이 나타나면 그 초로 맞춤</summary>
    void HandleKeyPanel(double t, string v)
    {
        foreach (var sk in Skills)
        {
            if (sk.Hk == "" || sk.Hk != v || sk.Cd <= 0) continue;
            // A bar of unknown state counts as not running, so the key can start it.
            bool on = Now() < sk.Until && !sk.Unk;
            if (R.KeyFixed.Contains(sk.N))
            {
                if (!on)
                {
                    // Fixed-cooldown skills start on the press when not running, with Cd and no
                    // StartAdj.
                    sk.Until = t + sk.Cd; sk.Unk = false;
                    Dbg($"키 {v} → {sk.N} (쿨타임 {(int)sk.Cd}초, 쿨타임이 고정인 스킬이라 누르면 바로 시작)");
                }
                continue;
            }
            bool owned = PanelOwned(sk);
            if (on)
            {
                // Presses during a cooldown are logged at most once per second per skill.
                if (t - _busyLogT.GetValueOrDefault(sk.N, -99.0) >= 1.0)
                { _busyLogT[sk.N] = t; Dbg($"키 {v} → {sk.N} (쿨타임 중, 남은 {sk.Until - Now():0.0}초)"); }
                continue;
            }
            PanelSt bst = null;
            if (owned)
            {
                _panel.TryGetValue(sk.N, out bst);
                // The line was seen within 0.3 seconds, so the panel already decides and the key
                // adds nothing.
                if (bst != null && bst.On && t - bst.SeenT <= 0.3) continue;
            }
            // 최근에 줄이 안 나타나 되돌린 스킬은 잠시 키로 시작하지 않음 (두 번 이상이면 더 길게)
            if (PanelSpecial(sk) && _panel.TryGetValue(sk.N, out var rb) && rb.Ever
                && (PanelReader.HasBuiltin(sk.N) || PanelNames.ContainsKey(sk.N)) && sk.Cd >= 5
                && t - _prevertT.GetValueOrDefault(sk.N, -99.0) < (_prevertN.GetValueOrDefault(sk.N) >= 2 ? 8.0 : 3.0))
                continue;
            _kstart[sk.N] = t;
            // The old state is saved so HandlePanel can undo the start if no line appears. Owned
            // skills with a cooldown under 5 seconds are not saved.
            if (!owned || sk.Cd >= 5) _pcast[sk.N] = (t, sk.Until, sk.Unk, sk.BuffUntil, sk.DebuffUntil);
            // Uses Cd, not CdOf. The panel's seconds correct it when the line appears.
            sk.Until = t + sk.Cd; sk.Unk = false;
            if (bst != null) bst.PUntil = sk.Until;
            Dbg($"키 {v} → {sk.N} (쿨타임 {(int)sk.Cd}초, 바로 시작: 게임 패널에 줄이 나타나면 그 초로 맞춤)");
        }
    }

    /// <summary>스킬 키 1건 처리. 채팅 중이면 스킬 글이 올 때만 시작하도록 기다림 목록에 넣음</summary>
    void HandleKey(bool chat, double t, string v)
    {
        for (int i = 0; i < Skills.Count; i++)
        {
            var sk = Skills[i];
            // While typing, a skill key is only recorded with Chat set, and the cooldown starts
            // only if a skill message follows.
            if (chat && sk.Hk == v && !IsBuffNoMsg(sk))
            {
                if (sk.Cd > 0 || R.Buff.ContainsKey(sk.N))
                {
                    PendingList.Add(new Pending { K = i, T = t, Left = Math.Max(0, sk.Until - Now()), Chat = true });
                    Dbg($"  채팅 중 키 {v} → {sk.N}: 스킬 글이 뜰 때만 쿨타임 시작");
                }
                continue;
            }
            if (sk.Hk != "" && sk.Hk == v && IsBuffNoMsg(sk))
            {
                // A buff with no message starts its cooldown and buff on the press, but only when
                // the bar is done.
                if (Now() >= sk.Until)
                {
                    sk.Until = t + CdOf(sk) - Rules.StartAdj; sk.BuffUntil = t + R.Buff[sk.N].dur; sk.Unk = false;
                    Dbg($"키 {v} → {sk.N} 사용 (버프 {(int)R.Buff[sk.N].dur}초, 쿨타임 {(int)sk.Cd}초)");
                }
                continue;
            }
            // Formula cooldowns are recomputed only when the skill is ready, so repeated presses
            // during a cooldown leave Cd alone.
            if (sk.Hk != "" && sk.Hk == v && R.Formula.GetValueOrDefault(sk.N) == "mana" && Now() >= sk.Until)
                SetManaCd(sk, t);      // 마력 회복 쿨타임 계산식
            if (sk.Hk != "" && sk.Hk == v && R.Formula.GetValueOrDefault(sk.N) == "party" && Now() >= sk.Until)
            {
                // 파티 마력 쿨타임 계산식
                long? pm = HasManaRegion ? ManaAt(t) : null;
                sk.Cd = PartyCd(pm);
                Dbg($"  {sk.N}: 쿨타임 {G(sk.Cd)}초로 시작 ({(Cfg.CheomCd is double ? "게임 글로 맞춘 값" : Cfg.PartyManaMan != 0.0 ? "설정의 마지막 파티원 마력" : "내 마력")})");
            }
            if (sk.Hk != "" && sk.Hk == v && (sk.Cd > 0 || R.Buff.ContainsKey(sk.N)))
            {
                var pd = new Pending { K = i, T = t, Left = Math.Max(0, sk.Until - Now()) };
                Dbg($"키 {v} → {sk.N} (쿨타임 {(int)sk.Cd}초, 남은 {Math.Max(0, sk.Until - Now()):0.0}초)");
                // 임시 시작: 글이 뜨기 전에 쿨타임을 시작하고, 아니면 되돌림
                if (Cfg.Tentative && sk.Cd > 0 && Now() >= sk.Until && !R.MsgWin.ContainsKey(sk.N))
                { pd.Tent = (sk.Until, sk.Unk, sk.DebuffUntil); sk.Until = t + CdOf(sk) - Rules.StartAdj; sk.Unk = false; }
                PendingList.Add(pd);
            }
        }
    }

    void HandleResync(double t, (int K, string N, int Sec) v)
    {
        var (k, sname, sec) = v;
        // Does nothing if the skill list changed since the read began and the index now names
        // another skill.
        if (k >= Skills.Count || Skills[k].N != sname) return;
        var sk = Skills[k];
        // 파티 마력 스킬: 「N초 후」에서 실제 쿨타임을 읽어 기억
        if (R.Formula.GetValueOrDefault(sk.N) == "party" && sk.Until > 0)
        {
            double cast = sk.Until + Rules.StartAdj - sk.Cd;
            // Real cooldown = shown end minus the rebuilt cast, rounded with ties to even. For
            // example, cast 100, t 130 and sec 91 give 120.5, which becomes 120.
            double r = Math.Round(t + sec - 0.5 - cast, MidpointRounding.ToEven);
            // It is kept only if it is between 1 and 3600 and differs from the current value by at
            // least 2.
            if (r >= 1 && r <= 3600 && Math.Abs(r - sk.Cd) >= 2)
            { sk.Cd = r; Cfg.CheomCd = r; Save?.Invoke(); Dbg($"  → {sk.N} 실제 쿨타임 {(int)r}초로 기억 (못 씀 글로 계산)"); }
        }
        // The end implied by the message, taking sec as sec−0.5 seconds left.
        double cdr = t + sec - 0.5;
        LearnCd(sk, t, sec);
        // 진단: 글의 남은 초와 바의 남은 시간 차이를 기록
        double diagCast = sk.Until + Rules.StartAdj - CdOf(sk);
        if (sk.Until > 0 && t - diagCast > 0 && t - diagCast <= CdOf(sk) + 3)
        {
            Dbg($"  ({sk.N} 시간 확인: 게임 {sec}초 · 바 {sk.Until - t:0.0}초 남음, 차이 {sk.Until - cdr:+0.0;-0.0}초)");
            double df = sk.Until - cdr;
            // df > 0 means the bar ends later than the game says. For example, df = 1.0 is
            // "late1".
            string lab = df > 1.5 ? "late2" : df > 0.5 ? "late1" : df >= -0.5 ? "on_time" : df >= -1.5 ? "early1" : "early2";
            Telemetry.Count(sk.N, lab);
            if (Math.Abs(df) > 1.5 && sk.N != Rules.GyeokName && sk.N != Rules.GyeokOld)
                Telemetry.Event("cdfix", new Dictionary<string, object> { ["skill"] = sk.N, ["diag"] = "off", ["df"] = Math.Round(df, 2), ["since"] = Math.Round(t - diagCast, 1), ["sec"] = sec });
            if (sk.N == Rules.GyeokName || sk.N == Rules.GyeokOld)
            {
                double cut = sk.GyLast == sk.Until ? sk.GyCut : 0.0;
                Telemetry.Event("cdfix", new Dictionary<string, object> { ["skill"] = sk.N, ["diag"] = "gyeok", ["df"] = Math.Round(df, 2), ["cut"] = Math.Round(cut, 2), ["since"] = Math.Round(t - diagCast, 1), ["sec"] = sec });
            }
        }
        // 글의 숫자로 남은 쿨타임을 맞춤
        if (cdr <= Now()) return;
        // A known bar within 1.2 seconds of the message is left as it is.
        if (!sk.Unk && Math.Abs(sk.Until - cdr) <= 1.2) return;
        sk.Until = cdr; sk.Unk = false;
        Dbg($"  → {sk.N} 남은 쿨타임 {sec}초로 맞춤 (못 씀 글의 숫자)");
    }

    /// <summary>
    /// OtherKeyNear ignores these keys.
    /// </summary>
    static readonly HashSet<string> MoveKeys = new() { "up", "down", "left", "right" };
}
