/*
 * HandlePanel handles "panel" items, which are lines read from the game's skill panel. Each line
 * has an optional name, a name image and the seconds left. It first pairs lines with tracks from
 * earlier reads by how well their countdowns continue. New tracks remember which skill keys were
 * pressed just before they appeared. Next it learns name images for unnamed lines that follow a
 * skill key, and drops learned images that keep disagreeing with key presses. Then, per skill, it
 * turns line appearance, seconds and disappearance into changes to Until and the PanelSt counters.
 * Last, it confirms or undoes cooldowns that HandleKeyPanel started on a press, depending on
 * whether a line appeared within 1.5 seconds. The local functions all work on this call's lines,
 * lt array and t.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Misazo;

// 게임 화면(BitBlt) 으로 읽은 스킬 창 줄
public sealed partial class Engine
{
    /// <summary>
    /// When off, Tick drops every item except panel items and the hunt shortcut.
    /// </summary>
    public bool CalcOn = true;   // false = 계산을 멈춤 (사냥 키만 처리)
    public readonly Dictionary<string, List<GrayImage>> PanelNames = new();   // 배운 줄 이름 모양
    readonly Dictionary<string, PanelSt> _panel = new();                      // 스킬별 줄 상태
    /// <summary>
    /// Every miss, ghost and unreadable-line threshold below is multiplied by this. Values above 1
    /// also turn on the name-keeping, track-reuse and digit-edge paths.
    /// </summary>
    public int PanelK = 1;                                                    // 놓침 횟수 기준에 곱하는 배수
    readonly List<PanelTrk> _trk = new();                                     // 줄별 추적 (이름을 못 읽은 줄도 이어 봄)
    /// <summary>
    /// _panelReadT is the last read of any kind, used for stale and PanelOnly. _panelSeenT is the
    /// last read with at least one line, used by PanelOwned.
    /// </summary>
    double _panelReadT = -99.0, _panelSeenT = -99.0;
    /// <summary>
    /// OnPress writes here under this dictionary's lock, and readers take the same lock.
    /// </summary>
    readonly Dictionary<string, double> _hkPress = new();                     // 스킬 키 누른 시각
    /// <summary>
    /// Keeps 8 seconds of visible-line counts and unnamed counts without seconds. It shows whether
    /// lines appeared right after a press.
    /// </summary>
    readonly List<(double T, int Vis, int Unp)> _readHist = new();
    readonly Dictionary<string, double> _learnT = new();                      // 줄 이름 모양 배우기 (같은 줄을 2번 보고 확정)
    readonly Dictionary<string, (GrayImage M, PanelTrk Tr)> _learnCand = new();
    /// <summary>
    /// The state before the key start, put back if no line appears within 1.5 seconds.
    /// </summary>
    readonly Dictionary<string, (double T, double Until, bool Unk, double Buf, double Deb)> _pcast = new(); // 누른 키의 줄 확인 대기 (안 뜨면 되돌림)
    readonly Dictionary<string, double> _kstart = new();                      // 스킬별 키로 시작한 시각
    readonly List<(double T, string K)> _ckeys = new();                       // 채팅 중 무시한 스킬 키
    readonly Dictionary<string, double> _busyLogT = new();
    /// <summary>
    /// HandleKeyPanel refuses key starts for 3 seconds after an undo, or 8 seconds once _prevertN
    /// reaches 2. Seeing the skill's line clears _prevertN.
    /// </summary>
    readonly Dictionary<string, double> _prevertT = new();                    // 줄이 안 나타나 되돌린 시각 (잠시 키 시작을 막음)
    readonly Dictionary<string, int> _prevertN = new();

    sealed class PanelSt
    {
        /// <summary>
        /// On means the skill's line is being followed. Ever is set once the line has been seen.
        /// </summary>
        public bool On;
        public bool Ever;
        public double LastT;
        public bool Owned;
        public int Miss;
        /// <summary>
        /// Ghost counts reads where the bar runs but the skill's line is missing from a fully named
        /// panel. Unp counts reads with new unreadable lines after a press.
        /// </summary>
        public int MissLong;
        public int Ghost;
        public int CandN;
        public int BadCast;
        public int Unp;
        /// <summary>
        /// A reading that disagrees with the bar and waits for repeats before it is adopted.
        /// </summary>
        public (double T, int Sec)? Cand;
        /// <summary>
        /// The Until decided by the panel. PanelRestore writes it back over any change from other
        /// paths.
        /// </summary>
        public double PUntil;
        /// <summary>
        /// LastSec and LastT let a change in the shown digit between two reads pin Until to that
        /// moment.
        /// </summary>
        public int LastSec = -1;
        public double SeenT = -99.0;
        /// <summary>
        /// The press time that KeyOnly already used, so one press is not applied twice.
        /// </summary>
        public double KeyT = -99.0;
    }

    sealed class PanelTrk
    {
        public GrayImage M;
        /// <summary>
        /// T0 is negative infinity for lines not tied to a key press.
        /// </summary>
        public double T0;
        public double T;
        public int Sec;
        public bool Counted;
        /// <summary>
        /// The seconds shown at the first read.
        /// </summary>
        public int Sec0;
        public int N;
        public int W;
        /// <summary>
        /// Name is the latest read or kept name. Name0 is the name at the first read. Deny is a
        /// low-confidence name rejected for this track.
        /// </summary>
        public string Name;
        public string Name0;
        public string Deny;
        /// <summary>
        /// Set once a named line is found to follow another skill's key. It also counts toward
        /// dropping a learned image.
        /// </summary>
        public bool Other;
        public int NameN;
        /// <summary>
        /// The recent skill-key times at the moment the track was created, or null for old lines.
        /// </summary>
        public Dictionary<string, double> Press;
    }

    void HandlePanel(double t, List<PanelReader.Line> lines)
    {
        int vis = lines.Count;
        // After a gap of more than 1.5 seconds, new lines may have been there all along, so they
        // are not tied to keys.
        bool stale = t - _panelReadT > 1.5;
        _panelReadT = t;
        if (vis > 0) _panelSeenT = t;
        // Panel-owned times are put back before this read is compared with them.
        PanelRestore();
        var seen = new Dictionary<string, PanelReader.Line>();
        var seenAt = new Dictionary<string, int>();
        Reindex();
        bool renamed = false;
        var lt = new PanelTrk[lines.Count];
        var used = new HashSet<PanelTrk>();

        // 지난 줄과 이번 줄 짝짓기 (초가 이어지는 줄끼리)
        var pairs = new List<(double Cost, int I, PanelTrk Tr)>();
        for (int h = 0; h < lines.Count; h++)
        {
            if (lines[h].Sec is not int sec) continue;
            string name = lines[h].Name;
            foreach (var tr in _trk)
            {
                // Drift is the shown seconds minus the track's seconds less the time since. For
                // example, a track showing 30 at 100.0 that now shows 29 at 101.2 has drift
                // 29−28.8 = 0.2.
                double drift = sec - (tr.Sec - (t - tr.T));
                bool same = name != null && tr.Name == name;
                if (name != null && tr.Name != null && !same) continue;
                // With PanelK above 1, an unnamed line can stay on a well-named track if its image
                // and width still match.
                bool kept = PanelK > 1 && name == null && tr.Name != null && tr.NameN >= 2 && tr.M != null && t - tr.T <= 1.0
                    && Math.Abs(tr.W - lines[h].NameMask.Width) <= 4 && PanelReader.ScoreNear(lines[h].NameMask, tr.M) >= 0.6;
                if (kept) same = true;
                // An unnamed line whose seconds fell more than 1.5 below the prediction may still
                // continue a similar unnamed track, at a fixed higher cost of 3.
                bool reuse = PanelK > 1 && name == null && tr.Name == null && tr.M != null && t - tr.T <= 1.0 && drift < -1.5
                    && Math.Abs(tr.W - lines[h].NameMask.Width) <= 3 && PanelReader.ScoreNear(lines[h].NameMask, tr.M) >= 0.8;
                if (reuse) pairs.Add((3.0 + Math.Abs(drift) * 0.001, h, tr));
                else if (!(same ? drift > 1.5 : Math.Abs(drift) > 1.5))
                {
                    if (!same && PanelK > 1 && t - tr.T <= 0.3 && drift > 0.6) continue;
                    // Same-name pairs get a cost near −1000, or −500 when kept by image, so they
                    // always win. Other pairs pay for drift, a width mismatch and an old track.
                    double cost = same ? Math.Abs(drift) - (kept ? 500 : 1000)
                        : Math.Abs(drift) + (Math.Abs(tr.W - lines[h].NameMask.Width) > 3 ? 1.0 : 0.0) + (t - tr.T > 1.5 ? 0.25 : 0.0);
                    if (R.PanelFirst && !same && tr.M != null && PanelReader.ScoreNear(lines[h].NameMask, tr.M) < 0.5) cost += 2.0;
                    pairs.Add((cost, h, tr));
                }
            }
        }
        // Greedy matching in cost order. Each line and each track is used once.
        foreach (var (_, i, tr) in pairs.OrderBy(p => p.Cost))
            if (lt[i] == null && used.Add(tr)) lt[i] = tr;
        var wasOld = lt.Select(x => x != null).ToArray();

        bool chatHit = false;
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i].Sec is not int sec) continue;
            int w = lines[i].NameMask.Width;
            var tr = lt[i];
            if (tr == null)
            {
                // 새 줄: 창을 다시 읽기 시작했거나 비슷한 줄이 있으면 키와 묶지 않음
                bool old = stale;
                // An unmatched unnamed line is treated as old when an unused unnamed track of
                // similar width still has time left. The same holds when another unnamed line
                // shows about the same seconds and width, unless that line already follows a
                // matching track under PanelFirst.
                if (!old && lines[i].Name == null)
                    old = _trk.Any(o => !used.Contains(o) && o.Name == null && t - o.T <= 1.5 && o.Sec - (t - o.T) > 1.5 && Math.Abs(o.W - w) <= 3)
                        || Enumerable.Range(0, lines.Count).Any(j => j != i && lines[j].Name == null && lines[j].Sec is int s2
                            && Math.Abs(s2 - sec) <= 2 && Math.Abs(lines[j].NameMask.Width - w) <= 3
                            && !(R.PanelFirst && wasOld[j] && lt[j]?.M is GrayImage m && PanelReader.ScoreNear(lines[j].NameMask, m) >= 0.7));
                // Old lines get no press snapshot and T0 of negative infinity, so Fits never ties
                // them to a key.
                tr = new PanelTrk { T0 = old ? double.NegativeInfinity : t, Sec0 = sec, Name0 = lines[i].Name, Press = old ? null : PressNow() };
                _trk.Add(tr);
                used.Add(tr);
                lt[i] = tr;
                // A new line during real typing, right after an ignored skill key, means the key
                // was a skill after all.
                if (!stale && Typing && !TypingSoft && _ckeys.Any(c => t - c.T <= 1.5 && c.T <= t)) chatHit = true;
            }
            string nm = lines[i].Name;
            if (nm != null && lines[i].NameScore < 0.85)
            {
                // 이름이 조금 닮았을 뿐인 줄: 그 키는 안 눌렀고 이름 모르는 다른 스킬 키를 눌렀으면 이름 모르는 줄로 봄
                bool deny = tr.Deny == nm;
                // Only on a track's first read, for a name below 0.85 confidence. The name is
                // rejected when its key was neither pressed nor held, and another pressed skill
                // has no name image yet.
                if (!deny && tr.N == 0 && tr.Press is { Count: > 0 } press)
                {
                    var named = Skills.FirstOrDefault(x => x.N == nm);
                    if (named != null && named.Hk != "" && !press.ContainsKey(named.Hk) && !Held.Contains(named.Hk))
                    {
                        bool other;
                        lock (PanelNames)
                            other = Skills.Any(o => o.Cd > 0 && o.Hk != "" && press.ContainsKey(o.Hk) && !PanelReader.HasBuiltin(o.N) && !PanelNames.ContainsKey(o.N));
                        if (other)
                        {
                            deny = true;
                            tr.Deny = nm;
                            tr.Name0 = null;
                            Dbg($"게임 패널: 「{nm}」와 조금 닮은 줄({lines[i].NameScore:0.00})이 나타났지만 그 키는 안 눌렀고 이름을 모르는 다른 스킬 키를 눌렀음 → 이름 모르는 줄로 봄");
                        }
                    }
                }
                if (deny)
                {
                    lines[i] = lines[i] with { Name = null };
                    renamed = true;
                }
            }
            // Keeps the track's name for this unnamed read only if no other line already claims
            // that name.
            bool keep = PanelK > 1 && lines[i].Name == null && tr.Name != null && tr.NameN >= 2 && tr.M != null && !seen.ContainsKey(tr.Name)
                && Math.Abs(tr.W - w) <= 4 && PanelReader.ScoreNear(lines[i].NameMask, tr.M) >= 0.6;
            tr.T = t;
            tr.Sec = sec;
            tr.W = w;
            tr.N++;
            tr.M = lines[i].NameMask;
            if (lines[i].Name != null) { tr.Name = lines[i].Name; tr.NameN++; }
            else if (keep)
            {
                lines[i] = lines[i] with { Name = tr.Name };
                seen[tr.Name] = lines[i];
                seenAt[tr.Name] = i;
            }
        }
        if (renamed) Reindex();
        // Idle tracks are dropped after 1.5 seconds if they were short-lived and unnamed, or their
        // countdown has run more than 1.5 seconds past zero. The next line then keeps only the
        // newest 60.
        _trk.RemoveAll(tr => t - tr.T > 1.5 && ((tr.N < 2 && tr.Name == null) || tr.Sec - (t - tr.T) < -1.5));
        if (_trk.Count > 60) _trk.RemoveRange(0, _trk.Count - 60);
        if (chatHit && PanelOnly) ChatOffPanel("무시한 스킬 키 뒤에 게임 패널에 새 줄이 나타남");

        // 이름을 못 읽은 줄을 방금 누른 스킬에 맞춰 이름 모양을 배움
        var unkIdx = Enumerable.Range(0, lines.Count)
            .Where(i => lines[i].Name == null && lines[i].Sec is int && lines[i].NameMask.Width >= 20).ToList();
        // Only cooling skills with a hotkey and no name image of any kind, whose line is not
        // already named this read.
        var unnamed = Skills.Where(sk => sk.Cd > 0 && sk.Hk != "" && !seen.ContainsKey(sk.N) && !PanelReader.HasBuiltin(sk.N) && !PanelNames.ContainsKey(sk.N)).ToList();
        Dictionary<string, List<GrayImage>> pnCopy;
        lock (PanelNames) pnCopy = PanelNames.ToDictionary(k => k.Key, k => k.Value.ToList());
        var pick = new Dictionary<int, Skill>();
        if (R.PanelFirst)
        {
            var cset = new Dictionary<int, List<Skill>>();
            foreach (int i in unkIdx)
            {
                if (OtherNamed(i)) continue;
                var fits = unnamed.Where(sk => Fits(sk, i)).ToList();
                if (fits.Count > 1 && PanelOnly && lt[i] is PanelTrk ctr)
                {
                    // Among several fits, keep the skills whose key start falls 0.7 seconds before
                    // to 0.2 seconds after the track appeared, if exactly one does.
                    var byKey = fits.Where(sk => _kstart.TryGetValue(sk.N, out var ks) && ks >= ctr.T0 - 0.7 && ks <= ctr.T0 + 0.2).ToList();
                    if (byKey.Count == 1) fits = byKey;
                }
                cset[i] = fits;
            }
            foreach (int i in cset.Keys.ToList())
                if (cset[i].Count == 0)
                    cset[i] = unnamed.Where(sk => FitsLoose(sk, i) && !cset.Values.Any(v => v.Contains(sk))).ToList();
            List<Skill> Open(int i) => cset[i].Where(s => !pick.ContainsValue(s)).ToList();
            bool changed = true;
            // Repeats until nothing changes. A line gets a skill when it is that line's only open
            // choice and no other unpicked line has the same single choice. For example, L1 {A}
            // and L2 {A,B} give L1→A, then L2→B.
            while (changed)
            {
                changed = false;
                foreach (int i in cset.Keys)
                {
                    if (pick.ContainsKey(i)) continue;
                    var one = Open(i);
                    if (one != null && one.Count == 1
                        && !cset.Keys.Any(j => j != i && !pick.ContainsKey(j) && Open(j) is { Count: 1 } oj && oj[0] == one[0]))
                    {
                        pick[i] = one[0];
                        changed = true;
                    }
                }
            }
        }
        foreach (int i in unkIdx)
        {
            var line = lines[i];
            Skill sk0;
            if (R.PanelFirst)
            {
                if (!pick.TryGetValue(i, out sk0)) continue;
            }
            else
            {
                var fits = unnamed.Where(sk => Fits(sk, i)).ToList();
                if (fits.Count != 1 || OtherNamed(i)) continue;
                sk0 = fits[0];
                // Outside PanelFirst, the skill must fit exactly one unnamed line, and that line
                // exactly one skill.
                if (unkIdx.Count(j => Fits(sk0, j)) != 1) continue;
            }
            if (R.Formula.ContainsKey(sk0.N) && !LearnOk(sk0, i)) continue;
            // With PanelK above 1, a repeat sighting of the same track less than 0.3 seconds later
            // is not counted.
            if (PanelK > 1 && _learnCand.TryGetValue(sk0.N, out var prevCand) && prevCand.Tr == lt[i]
                && t - _learnT.GetValueOrDefault(sk0.N, -99.0) < 0.3) continue;
            // An image is learned only after the same track shows a similar image twice. The first
            // sighting is kept as a candidate.
            bool twice = _learnCand.TryGetValue(sk0.N, out var cand) && cand.Tr == lt[i] && Math.Abs(cand.M.Width - line.NameMask.Width) <= 3
                && (R.PanelFirst ? PanelReader.ScoreNear(line.NameMask, cand.M) : PanelReader.Score(line.NameMask, cand.M)) >= 0.7;
            _learnCand[sk0.N] = (line.NameMask, lt[i]);
            _learnT[sk0.N] = t;
            if (!twice) continue;
            _learnCand.Remove(sk0.N);
            lock (PanelNames) PanelNames[sk0.N] = new List<GrayImage> { line.NameMask };
            if (Cfg.Raw["panel_names"] is not JsonObject pn) Cfg.Raw["panel_names"] = pn = new JsonObject();
            // Stored as rows in the raw config so LoadPanelNames can rebuild it.
            pn[sk0.N] = new JsonArray(PanelReader.ToRows(line.NameMask).Select(r => (JsonNode)r).ToArray());
            Save?.Invoke();
            seen[sk0.N] = line;
            seenAt[sk0.N] = i;
            lines[i] = line with { Name = sk0.N };
            lt[i].Name = sk0.N;
            Dbg($"게임 패널: {sk0.N} 이름 모양을 배움 (폭 {line.NameMask.Width})");
            if (PanelSpecial(sk0))
            {
                if (!_panel.TryGetValue(sk0.N, out var st)) _panel[sk0.N] = st = new PanelSt();
                // Panel-special skills now take the shown seconds, taken as s−0.5 seconds left.
                // With On cleared, the next read goes through the first-appearance path.
                st.PUntil = sk0.Until = line.Sec is int s ? t + s - 0.5 : 0.0;
                sk0.Unk = false;
                st.On = false;
                Dbg("게임 패널: " + sk0.N + " 은 이제 게임 패널로만 쿨타임을 정함 (계산식 · 키 규칙은 안 씀)");
            }
        }

        // 배운 이름 모양이 키와 세 번 연달아 안 맞으면 버림
        foreach (var sk in Skills)
        {
            if (sk.Cd <= 0 || sk.Hk == "" || PanelReader.HasBuiltin(sk.N) || !PanelNames.ContainsKey(sk.N)) continue;
            if (!_panel.TryGetValue(sk.N, out var st)) _panel[sk.N] = st = new PanelSt();
            // An unnamed line fitting this skill's key, not yet counted.
            int fresh = unkIdx.FirstOrDefault(i => lines[i].Name == null && lt[i] is { Counted: false } && Fits(sk, i), -1);
            bool named = seenAt.TryGetValue(sk.N, out int at) && lt[at] != null;
            bool bad = false;
            if (named && Fits(sk, at))
            {
                // A named line that fits the key clears the counter, unless an unnamed line also
                // fits.
                if (fresh < 0) st.BadCast = 0;
            }
            else
            {
                // An unnamed line fitting the key means the learned image did not recognise the
                // skill's own line. Counted marks the track so it counts once.
                if (fresh >= 0)
                {
                    lt[fresh].Counted = true;
                    bad = true;
                }
                else if (named)
                {
                    var tr = lt[at];
                    // A named line for this skill whose key was neither pressed nor held when the
                    // line appeared also counts against the image. This applies on its second
                    // read, or once marked Other, and only if no other track has the name.
                    if (tr != null && !tr.Counted && tr.N >= 2 && tr.Press is Dictionary<string, double> press && tr.Name0 == sk.N
                        && !press.ContainsKey(sk.Hk) && !Held.Contains(sk.Hk) && (tr.N == 2 || tr.Other)
                        && !_trk.Any(o => o != tr && o.Name == sk.N))
                    {
                        tr.Counted = true;
                        bad = true;
                    }
                }
                // Three strikes before a clean match resets the counter, and the image is
                // forgotten.
                if (bad && ++st.BadCast >= 3)
                {
                    st.BadCast = 0;
                    st.Ever = false;
                    lock (PanelNames) PanelNames.Remove(sk.N);
                    (Cfg.Raw["panel_names"] as JsonObject)?.Remove(sk.N);
                    Save?.Invoke();
                    Dbg("게임 패널: " + sk.N + " 의 배운 이름 모양이 세 번 연달아 안 맞음 → 버리고 다시 배움");
                }
            }
        }

        int unnamedN = lines.Count(x => x.Name == null);
        int nUnp = lines.Count(x => x.Name == null && x.Sec == null);
        foreach (var sk in Skills)
        {
            if (sk.Cd <= 0) continue;
            if (!_panel.TryGetValue(sk.N, out var st)) _panel[sk.N] = st = new PanelSt();
            double rem = sk.Until - t;
            bool shown = seen.TryGetValue(sk.N, out var line);
            // A line named for this skill that appeared only after other skill keys is not taken
            // as this skill's.
            if (shown && !PanelReader.HasBuiltin(sk.N) && sk.Hk != "" && seenAt.TryGetValue(sk.N, out int at) && lt[at] is PanelTrk tr
                && tr.Press is { Count: > 0 } press && tr.Name0 == sk.N && !press.ContainsKey(sk.Hk) && !Held.Contains(sk.Hk))
            {
                if (!tr.Other)
                {
                    tr.Other = true;
                    Dbg($"게임 패널: {sk.N} 줄이 나타났지만 그 키는 안 눌렀고 다른 스킬 키({string.Join(" · ", press.Keys)})만 눌렀음 → 이 줄은 안 따름");
                }
                shown = false;
            }
            if (shown)
            {
                st.SeenT = t;
                _prevertN.Remove(sk.N);
                st.Ever = true;
            }
            bool owned = PanelOwned(sk);
            if (shown)
            {
                st.Miss = 0; st.MissLong = 0; st.Ghost = 0; st.Unp = 0;
                // Owned skills accept up to an hour. Others reject readings more than 5 seconds
                // above the cooldown.
                int? sec = line.Sec is int s0 && (owned ? s0 <= 3600 : s0 <= CdOf(sk) + 5) ? s0 : null;
                double tol = owned && PanelK > 1 ? 0.75 : 1.5;
                if (PanelK > 1 && owned && sec is int ps)
                {
                    // 초가 바뀐 순간으로 맞춤
                    if (st.On && st.LastSec == ps + 1 && t - st.LastT <= 0.25 && sk.Until > t)
                    {
                        double edge = t + ps - (t - st.LastT) / 2;
                        double gap = Math.Abs(sk.Until - edge);
                        if (gap > 0.1 && gap <= 1.5)
                        {
                            if (gap > 0.45) Dbg($"게임 패널: {sk.N} {ps}초로 바뀐 순간에 맞춤 (바는 {rem:0.0}초였음)");
                            sk.Until = edge;
                            rem = sk.Until - t;
                        }
                    }
                    st.LastSec = ps;
                    st.LastT = t;
                }
                else st.LastSec = -1;
                if (!st.On)
                {
                    st.On = true;
                    st.Cand = null;
                    st.CandN = 0;
                    if (sec is int rr)
                    {
                        // A shown r is taken as r−0.5 seconds left on average. Agreement within
                        // tol leaves the bar alone.
                        if (!(Math.Abs(rem - (rr - 0.5)) <= tol))
                        {
                            // The reading is adopted at once when the bar was done and r is within
                            // 3 of the cooldown, or, for owned skills, when SecOk accepts it.
                            // Otherwise it is kept as a candidate.
                            if ((rem <= 0.5 && Math.Abs(rr - CdOf(sk)) <= 3) || (owned && SecOk(sk, rr, true)))
                            {
                                sk.Until = t + rr - 0.5;
                                sk.Unk = false;
                                Dbg($"게임 패널: {sk.N} {rr}초 → 바 맞춤");
                            }
                            else st.Cand = (t, rr);
                        }
                    }
                    else if (rem <= 0.5)
                    {
                        // The line appeared while the bar was done but its seconds were
                        // unreadable. A full cooldown starts now.
                        sk.Until = t + CdOf(sk) - Rules.StartAdj;
                        sk.Unk = false;
                        Dbg("게임 패널: " + sk.N + " 줄이 나타남 → 쿨타임 시작 (초는 못 읽음)");
                    }
                }
                else if (sec is int rs)
                {
                    if (Math.Abs(rem - (rs - 0.5)) <= tol)
                    {
                        st.Cand = null;
                        st.CandN = 0;
                    }
                    else if (rem <= 1.5 && rs - 0.5 > rem && SecOk(sk, rs, owned))
                    {
                        sk.Until = t + rs - 0.5;
                        sk.Unk = false;
                        st.Cand = null;
                        st.CandN = 0;
                        Dbg($"게임 패널: {sk.N} {rs}초 → 바 맞춤 (이어서 다시 씀)");
                    }
                    else if (PanelK > 1)
                    {
                        // A candidate counts as confirmed again when its countdown carried on
                        // within 1 second.
                        if (st.Cand is { } c0 && Math.Abs(c0.Sec - rs - (t - c0.T)) <= 1.0) st.CandN++;
                        else { st.Cand = (t, rs); st.CandN = 0; }
                        bool steady = owned && seenAt.TryGetValue(sk.N, out int sa) && lt[sa] is { N: >= 3 } sp && sp.Name == sk.N;
                        double diff = rs - 0.5 - rem;
                        // A big disagreement needs two confirmations. Big means more than 1.5
                        // seconds above the bar, or below it by more than max(10, 30% of
                        // remaining). A small one needs a steady named track, or one confirmation
                        // after 0.05 seconds when owned, 0.5 seconds when not.
                        if (diff > 1.5 || -diff > Math.Max(10.0, 0.3 * rem) ? st.CandN >= 2
                            : steady || (st.CandN >= 1 && t - st.Cand.Value.T >= (owned ? 0.05 : 0.5)))
                        {
                            sk.Until = t + rs - 0.5;
                            sk.Unk = false;
                            st.Cand = null;
                            st.CandN = 0;
                            if (Math.Abs(rem - (rs - 0.5)) > 1.5) Telemetry.Count(sk.N, "resync");
                            Dbg($"게임 패널: {sk.N} {rs}초 (바는 {Math.Max(0.0, rem):0.0}초) → 맞춤");
                        }
                    }
                    else
                    {
                        // With PanelK of 1, readings must agree at least 0.25 seconds apart, twice
                        // in a row.
                        if (st.Cand is { } c1 && t - c1.T >= 0.25 && Math.Abs(c1.Sec - rs - (t - c1.T)) <= 1.0) st.CandN++;
                        else st.CandN = 0;
                        st.Cand = (t, rs);
                        if (st.CandN >= 2)
                        {
                            sk.Until = t + rs - 0.5;
                            sk.Unk = false;
                            st.Cand = null;
                            st.CandN = 0;
                            Dbg($"게임 패널: {sk.N} {rs}초 (바는 {Math.Max(0.0, rem):0.0}초) → 맞춤");
                        }
                    }
                }
            }
            else if (!owned || !(rem <= 0.5) || !KeyOnly(sk, st))
            {
                if (st.On)
                {
                    // Unnamed lines without seconds, or within 3 seconds of the bar, could be this
                    // skill's line under a misread name.
                    int near = lines.Count(x => x.Name == null && (x.Sec is not int xs || Math.Abs(xs - rem) <= 3));
                    if (rem <= 4)
                    {
                        // Near the end, the line is given up after 2×PanelK misses, or 6×PanelK if
                        // a possible match is visible. A bar with more than 1 second left then
                        // becomes ready.
                        if (++st.Miss >= (near > 0 ? 6 : 2) * PanelK)
                        {
                            st.On = false;
                            st.Miss = 0;
                            st.MissLong = 0;
                            if (rem > 1)
                            {
                                sk.Until = t;
                                sk.Unk = false;
                                Dbg($"게임 패널: {sk.N} 줄이 사라짐 → 준비됨 (바는 {rem:0.0}초 남았었음)");
                            }
                        }
                    }
                    else if ((R.PanelFirst || (owned && PanelK > 1)) && !R.KeyFixed.Contains(sk.N) && near == 0 && (seen.Count > 0 || vis == 0))
                    {
                        int busy = Skills.Count(o => o.Until - t > 4 && !seen.ContainsKey(o.N) && _panel.TryGetValue(o.N, out var ost) && ost.On);
                        // A long-remaining bar whose line vanished with no possible match is taken
                        // as ended early. The threshold is 5 reads when other named lines are
                        // visible. It is 20 when two or more other followed skills are also
                        // missing, and 8 otherwise, all times PanelK.
                        if (++st.MissLong >= (seen.Count > 0 ? 5 : busy >= 2 ? 20 : 8) * PanelK)
                        {
                            st.On = false;
                            st.Miss = 0;
                            st.MissLong = 0;
                            sk.Until = t;
                            sk.Unk = false;
                            Dbg($"게임 패널: {sk.N} 줄이 사라짐 → 쿨타임 감소로 다 돈 것으로 보고 준비됨 (바는 {rem:0.0}초 남았었음)");
                        }
                    }
                    else if (near == 0 && seen.Count > 0)
                    {
                        // The general case waits 20×PanelK reads, and only while other named lines
                        // show that the panel is being read.
                        if (++st.MissLong >= 20 * PanelK)
                        {
                            st.On = false;
                            st.Miss = 0;
                            st.MissLong = 0;
                            sk.Until = t;
                            sk.Unk = false;
                            Dbg($"게임 패널: {sk.N} 줄이 8초 동안 안 보임 → 준비됨 (바는 {rem:0.0}초 남았었음)");
                        }
                    }
                }
                else if (st.Ever && vis > 0 && unnamedN == 0 && rem > 2 && CdOf(sk) - rem > 2.5)
                {
                    // A bar started more than 2.5 seconds ago runs without a line, while every
                    // visible line is named. After 8×PanelK reads the bar is dropped.
                    if (seen.Count > 0 && ++st.Ghost >= 8 * PanelK)
                    {
                        st.Ghost = 0;
                        sk.Until = t;
                        sk.Unk = false;
                        Dbg($"게임 패널: {sk.N} 줄이 없음 → 바 쿨타임을 거둠 ({rem:0.0}초 남았었음)");
                    }
                }
                else st.Ghost = 0;
            }
            // Whatever this read decided becomes the value PanelRestore keeps.
            st.PUntil = sk.Until;
            st.Owned = owned;
        }

        // 키로 시작한 쿨타임: 1.5초 안에 줄이 나타나면 확정, 아니면 되돌림
        foreach (var (name, pc) in _pcast.ToList())
        {
            var sk = Skills.FirstOrDefault(x => x.N == name);
            if (sk == null || sk.Until <= t) { _pcast.Remove(name); continue; }
            if (t < pc.T) continue;
            var before = _readHist.LastOrDefault(x => x.T < pc.T);
            // The line counts as appeared if it is named, or if an unnamed line's track began at
            // most 0.3 seconds before the press with this key in its snapshot. A rise in visible
            // lines since the read just before the press also counts.
            bool appeared = seen.ContainsKey(name)
                || Enumerable.Range(0, lines.Count).Any(i => lines[i].Name == null && lt[i] is PanelTrk tr && tr.Press is { } press
                    && press.ContainsKey(sk.Hk) && tr.T0 >= pc.T - 0.3)
                || (before.T > 0 && pc.T - before.T <= 1.5 && vis > before.Vis);
            if (appeared)
            {
                _pcast.Remove(name);
                Telemetry.Count(name, "ok");
                Dbg("게임 패널: " + name + " 누른 뒤 줄이 나타남 → 쿨타임 확정");
            }
            else if (t - pc.T >= 1.5)
            {
                _pcast.Remove(name);
                // Short skills are not undone, so their key start stands.
                if (sk.Cd < 5) continue;
                sk.Until = pc.Until;
                sk.Unk = pc.Unk;
                sk.BuffUntil = pc.Buf;
                sk.DebuffUntil = pc.Deb;
                // Setting Du and Bu to the restored Until stops Tick from starting a debuff or
                // buff for it.
                sk.Du = sk.Until;
                sk.Bu = sk.Until;
                Telemetry.Count(name, "revert");
                _prevertT[name] = t;
                _prevertN[name] = _prevertN.GetValueOrDefault(name) + 1;
                if (_panel.TryGetValue(name, out var pst)) pst.PUntil = sk.Until;
                Dbg("게임 패널: " + name + " 누른 지 1.5초가 지나도 줄이 안 나타남 → 안 쓴 것으로 보고 되돌림");
            }
        }
        _readHist.Add((t, vis, nUnp));
        // Only 8 seconds of history are kept.
        _readHist.RemoveAll(x => t - x.T > 8);

        // 이름별로 한 줄만 (바에 가장 가까운 초의 줄)
        void Reindex()
        {
            seen.Clear();
            seenAt.Clear();
            for (int a = 0; a < lines.Count; a++)
            {
                string lineName = lines[a].Name;
                if (lineName == null) continue;
                // A duplicate name keeps the line whose seconds best match the bar. If the bar is
                // done, it keeps the larger seconds. A line without seconds never replaces one
                // that has them.
                if (seen.TryGetValue(lineName, out var had) && had.Sec is int d)
                {
                    if (lines[a].Sec is not int f) continue;
                    double left = (Skills.FirstOrDefault(x => x.N == lineName)?.Until ?? 0.0) - t;
                    if (left > 0.5 ? Math.Abs(d - 0.5 - left) <= Math.Abs(f - 0.5 - left) : d >= f) continue;
                }
                seen[lineName] = lines[a];
                seenAt[lineName] = a;
            }
        }

        // 스킬 키를 누른 시각 (계속 누르고 있으면 지금)
        double PressT(Skill sk)
        {
            if (sk.Hk == "") return -99.0;
            double p;
            lock (_hkPress) p = _hkPress.GetValueOrDefault(sk.Hk, -99.0);
            // A key held down since more than 3 seconds ago counts as pressed now.
            return p < t - 3.0 && Held.Contains(sk.Hk) ? t : p;
        }

        Dictionary<string, double> PressNow()
        {
            var d = new Dictionary<string, double>();
            foreach (var o in Skills)
            {
                if (o.Cd <= 0 || o.Hk == "") continue;
                double p = PressT(o);
                // Only presses from the last 3 seconds go into a track's snapshot.
                if (p >= t - 3.0) d[o.Hk] = p;
            }
            return d;
        }

        // 줄이 이 스킬 키를 누른 직후 나타났고 초가 쿨타임과 맞는지
        bool Fits(Skill sk, int i)
        {
            var tr = lt[i];
            if (tr?.Press is not { } press || lines[i].Sec is not int s) return false;
            if (!press.ContainsKey(sk.Hk) || t - tr.T0 > 2.0) return false;
            // A formula skill's cooldown varies, so the key alone is enough. Otherwise the seconds
            // projected back to T0, or the first seconds, must be within 3 of the cooldown. For
            // example, Cd 30, 1 second after T0, showing 29 fits.
            return R.Formula.ContainsKey(sk.N) || Math.Abs(s + (t - tr.T0) - CdOf(sk)) <= 3.0 || Math.Abs(tr.Sec0 - CdOf(sk)) <= 3.0;
        }

        // 계산식 스킬: 누르기 전부터 있던 비슷한 줄이 없을 때만 배움
        bool LearnOk(Skill sk, int i)
        {
            double pt = lt[i].Press[sk.Hk];
            // Rejected when the skill was already cooling from a cast more than 1 second before
            // this press.
            if (sk.Until > t && sk.Until + Rules.StartAdj - sk.Cd < pt - 1.0) return false;
            int lim = Math.Max(lines[i].Sec.GetValueOrDefault(), (int)sk.Cd + 3);
            // Also rejected when an older unnamed line, there 0.5 seconds before the press, has
            // low enough seconds to be the same skill.
            return !unkIdx.Any(j => j != i && lines[j].Name == null && lt[j] is PanelTrk o && o.T0 < pt - 0.5 && lines[j].Sec <= lim);
        }

        // 이미 이름을 아는 다른 스킬의 줄로 보이는지
        bool OtherNamed(int i)
        {
            if (lines[i].Sec is not int s) return false;
            foreach (var (n, score) in PanelReader.NameScores(lines[i].NameMask, pnCopy))
            {
                // Only learned images scoring 0.55 or more, for skills not already placed this
                // read, are considered.
                if (score < 0.55 || seen.ContainsKey(n)) continue;
                var f = Skills.FirstOrDefault(x => x.N == n);
                if (f == null || f.Cd <= 0) continue;
                if (Fits(f, i) || (f.Until > t && Math.Abs(f.Until - t - (s - 0.5)) <= 2.0)) return true;
            }
            return false;
        }

        // 쿨타임 감소가 있어도 맞을 만한 줄 (쿨타임 10초 이상)
        bool FitsLoose(Skill sk, int i)
        {
            var tr = lt[i];
            // The skill must have a cooldown of at least 10 seconds and have been pressed at most
            // 1.2 seconds before the line appeared.
            if (tr?.Press is not { } press || lines[i].Sec is not int s || sk.Cd < 10) return false;
            if (!press.TryGetValue(sk.Hk, out double p) || t - tr.T0 > 2.0 || tr.T0 - p > 1.2) return false;
            double full = Math.Max(s + (t - tr.T0), tr.Sec0);
            // The full time must lie between 60% of the cooldown and CdOf+3. For example, a Cd of
            // 60 accepts 36 to 63.
            return full >= sk.Cd * 0.6 && full <= CdOf(sk) + 3.0;
        }

        bool SecOk(Skill sk, int s, bool own)
        {
            // Without a panel-owned line, the seconds just have to be within 3 of the cooldown.
            if (!own) return Math.Abs(s - CdOf(sk)) <= 3.0;
            double p = PressT(sk);
            // Owned lines need a press within 3 seconds. The seconds plus the time since the press
            // must give the cooldown, unless the skill uses a formula.
            return t - p <= 3.0 && (R.Formula.ContainsKey(sk.N) || Math.Abs(s + Math.Max(0.0, t - p) - CdOf(sk)) <= 3.0);
        }

        // 이름을 못 알아본 줄이라도 누른 직후 새로 생기면 그 스킬로 봄
        bool KeyOnly(Skill sk, PanelSt st)
        {
            double pt = PressT(sk);
            // Nothing to do without a recent press, or if this press was already used.
            if (t - pt > 3.0 || pt <= st.KeyT)
            {
                st.Unp = 0;
                return false;
            }
            var fits = unkIdx.Where(i => lines[i].Name == null && Fits(sk, i)).ToList();
            // One unnamed line fits the key and has been read twice, so its seconds are adopted.
            if (fits.Count == 1 && lt[fits[0]].N >= 2 && lines[fits[0]].Sec is int c)
            {
                sk.Until = t + c - 0.5;
                sk.Unk = false;
                st.KeyT = pt;
                st.On = false;
                st.Unp = 0;
                Dbg($"게임 패널: {sk.N} 이름은 못 알아봤지만 누른 직후 새 줄 {c}초 → 바 맞춤");
                return true;
            }
            var before = _readHist.LastOrDefault(x => x.T < pt);
            // Nothing fits, but both the visible lines and the lines without seconds grew since
            // the read just before the press. After 2×PanelK such reads, a full cooldown runs from
            // the press.
            if (fits.Count == 0 && before.T > 0 && pt - before.T <= 1.5 && vis > before.Vis && nUnp > before.Unp)
            {
                if (++st.Unp < 2 * PanelK) return false;
                sk.Until = pt + CdOf(sk) - Rules.StartAdj;
                sk.Unk = false;
                st.KeyT = pt;
                st.On = false;
                st.Unp = 0;
                Dbg("게임 패널: " + sk.N + " 누른 직후 못 읽은 줄이 새로 생김 → 쿨타임 시작 (초는 못 읽음)");
                return true;
            }
            st.Unp = 0;
            return false;
        }
    }
}
