/*
 * Tick runs one pass of the calculation loop. It releases a deferred key that waited too long,
 * then drains Q in order and dispatches each item. It then pairs message events in Fails with
 * pending key presses. A miss undoes the latest press. A flood confirms a lone press. A success
 * starts the skill chosen by name shape or timing. A failure marks the skill unknown and reads its
 * seconds. Presses with no message expire after each skill's window. Finally it starts debuffs and
 * panel-mode buffs for new cooldowns, refines mana cooldowns, restores panel-owned times, watches
 * gyeok use and aligns shared cooldown groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Misazo;

// 틱 처리 본체: Q 비우기 → 글과 키 짝짓기 → 버프/디버프 → 공유 쿨타임
public sealed partial class Engine
{
    /// <summary>
    /// The Until each shared-group member had at the end of the last SyncShared.
    /// </summary>
    readonly Dictionary<string, double> _sharedSeen = new();

    public void Tick()
    {
        // 충분히 오래 보류한 글자 키는 그대로 처리
        if (Defer is { } df && Now() - df.T > Rules.ComboWin)
        {
            Defer = null;
            // Released as the bare key with its original press time.
            Q.Enqueue(("key", df.T, df.K));
        }
        while (Q.TryDequeue(out var item))
        {
            var (kind, t, val) = item;
            // Panel reads are handled even when calculation is off. An error is logged and
            // draining continues.
            if (kind == "panel") { try { HandlePanel(t, (List<PanelReader.Line>)val); } catch (Exception e) { Dbg($"패널 처리 오류: {e.Message}"); } continue; }
            if (!CalcOn && kind != "hunt") continue;      // 계산이 꺼져 있음
            // In panel-only mode, skill keys start on the press through HandleKeyPanel, and all
            // message and pending handling is skipped.
            if (PanelOnly && kind != "hunt")
            {
                if(kind=="key") HandleKeyPanel(t,(string)val);
                else if(kind=="ckey")
                {
                    if(TypingSoft) HandleKeyPanel(t,(string)val);    // 글자를 이어 치던 채팅: 바로 시작
                    else { _ckeys.RemoveAll(c=>t-c.T>1.5); if(!_ckeys.Any(c=>c.K==(string)val)) _ckeys.Add((t,(string)val)); }
                }
                else if (kind == "msg" && Typing && (((string Type, GrayImage Sig))val).Type is "ok" or "fail" or "miss" && t - TypIgn >= -0.1 && t - TypIgn <= 1.5)   // 무시한 키 뒤에 스킬 글 = 채팅이 아니었음
                    ChatOffPanel("무시한 스킬 키 뒤에 스킬 글이 뜸");
                continue;
            }
            if(kind=="key"||kind=="ckey") HandleKey(kind=="ckey",t,(string)val);
            else if (kind == "resync") HandleResync(t, ((int K, string N, int Sec))val);
            else if (kind == "gyeok") GyeokHit(t);
            else if (kind == "hunt") HuntKey?.Invoke();
            else if (kind == "gyeok_tpl")   // 힐격 글 모양 배우기
            {
                var v = ((int W, string Png))val;
                // A learned template is stored only when existing templates score the line below
                // 0.9. The line counts as a hit either way.
                if (MessageReader.GyeokScore(MessageReader.SigUnpack(v.Png)) < 0.9)
                {
                    lock (MessageReader.GyeokTpl) { MessageReader.GyeokTpl.Add(v); while (MessageReader.GyeokTpl.Count > Rules.GyeokMax) MessageReader.GyeokTpl.RemoveAt(0); Cfg.GyeokTpl = MessageReader.GyeokTpl.ToList(); }
                    Save?.Invoke();
                    Dbg($"힐격 글(…의기원 격을 외웠습니다) 모양을 기억함 (폭 {v.W}) → 이후 모양으로 바로 알아봄");
                }
                GyeokHit(t);
            }
            else if (kind == "msg")
            {
                var (type, skSig) = ((string, GrayImage))val;
                if (type == "buffon" || type == "buffoff")
                {
                    // Panel buff lines only set timestamps and are not added to Fails.
                    if (type == "buffon") BuffOn = t; else BuffOff = t;
                    Dbg($"파력무참진 {(type == "buffon" ? "켜짐" : "끝")}");
                    continue;
                }
                // Fails holds every event kind. Each loop below picks its own kind and marks
                // events Used.
                Fails.Add(new MsgEvent { T = t, Kind = type, Sig = skSig });
                string what = type == "ok" ? "외웠습니다" : type == "fail" ? "N초 후에 쓸 수 있습니다" : type == "miss" ? "실패!" : type == "flood" ? "글이 한꺼번에 많이 올라옴(대량 처치?)" : type;
                Dbg($"메시지 감지: {what}");
                if (type == "ok" || type == "fail" || type == "miss") NomsgRun = 0;   // 글이 읽힘: 안 뜨는 연속횟수 리셋
                if (Typing && (type == "ok" || type == "fail" || type == "miss") && t - TypIgn >= -0.1 && t - TypIgn <= 1.5)
                { Typing = false; Dbg("  채팅 중 표시 풀림: 무시한 스킬 키 뒤에 스킬 글이 뜸"); }
            }
            else if (kind == "txt")
            {
                // 채팅으로 확정됨: 그동안 누른 스킬 키의 임시 쿨타임을 되돌림
                foreach (var q in PendingList.Where(q => t - Rules.TxtWin <= q.T && q.T <= t && q.K < Skills.Count && !q.Chat).ToList())
                { Revert(q); q.Tent = null; q.Chat = true; Dbg($"  → {Skills[q.K].N}: 채팅으로 보여 임시 쿨타임을 거둠 (스킬 글이 뜨면 시작)"); }
            }
        }
        double now = Now();
        // Nothing is paired in these modes, so stale presses cannot match later messages.
        if (!CalcOn || PanelOnly) { PendingList.Clear(); Fails.Clear(); }   // 계산이 꺼져 있거나 게임 패널로 판정할 때는 글과 키를 짝짓지 않음
        Fails.RemoveAll(e => now - e.T >= PanelAliveSec);
        // 실패! 글: 마지막으로 누른 키를 되돌림
        foreach (var e in Fails.Where(e => !e.Used && e.Kind == "miss").ToList())
        {
            // Presses from 0.1 seconds after the message to 1.5 seconds before it are candidates.
            // An unmatched event stays 0.4 seconds in case its press is queued later.
            var cand = PendingList.Where(q => q.K < Skills.Count && q.T - 0.1 <= e.T && e.T <= q.T + 1.5).ToList();
            if (cand.Count == 0) { if (now - e.T > 0.4) e.Used = true; continue; }
            e.Used = true;
            var pd = cand.MaxBy(q => q.T);
            PendingList.Remove(pd);
            if (KeepChance(pd)) continue;      // 확률 실패는 쿨타임이 그대로 돎
            if (pd.Tent == null)               // 앞서 누른 같은 키의 임시 시작을 되돌림
            {
                // A repeat press carries no tentative start, so it takes the one from the earlier
                // press of the same skill to undo.
                var prv = PendingList.Where(q => q.K == pd.K && q.Tent != null && q.T < pd.T).MaxBy(q => q.T);
                if (prv != null) { pd.Tent = prv.Tent; prv.Tent = null; }
            }
            Revert(pd);
            Dbg($"  → {Skills[pd.K].N} 실패! (주변에 적 없음) → 쿨타임 시작 안 함");
        }
        // 처치 글이 한꺼번에 올라옴 = 누른 스킬이 쓰였음 (하나만 눌렸을 때만)
        foreach (var e in Fails.Where(e => !e.Used && e.Kind == "flood").ToList())
        {
            // Text typed within 4 seconds could also push many lines.
            if (Typing || e.T - LastTxt < 4.0) { e.Used = true; Dbg("  글이 한꺼번에 올라왔지만 채팅 중이라 무시"); continue; }
            var cand = PendingList.Where(q => q.K < Skills.Count
                && (Skills[q.K].Cd >= Rules.FloodMinCd || Rules.FloodSkills.Contains(Skills[q.K].N))
                && !q.Chat && q.T - 0.1 <= e.T && e.T <= q.T + Rules.FloodWin).ToList();
            if (cand.Count == 0) { if (now - e.T > 0.4) e.Used = true; continue; }
            e.Used = true;
            if (cand.Count != 1) { Dbg("  대량 처치 글 감지, 하지만 누른 마법이 여러 개라 어느 것인지 몰라 무시"); continue; }
            var pd = cand[0]; var sk = Skills[pd.K];
            PendingList.Remove(pd);
            // A non-tentative press made while the bar still ran is a repeat press, and the
            // cooldown is not restarted.
            if (pd.Tent == null && (pd.Left > 1 || now < sk.Until - 1)) { Dbg($"  → {sk.N} 쿨타임 중 재입력, 초기화하지 않음"); continue; }
            sk.Unk = false; sk.Until = pd.T + CdOf(sk) - Rules.StartAdj;
            if (!Rules.Chance.Contains(sk.N)) StartBuff(sk, pd.T);
            Dbg($"  → {sk.N} 쿨타임 시작 (글은 못 읽었지만 몬스터 처치 글이 한꺼번에 올라와 쓴 것으로 봄, 키 입력 후 {e.T - pd.T:0.00}초)");
        }
        // '외웠습니다' 글: 이름 모양이나 누른 순서로 스킬을 찾아 시작
        foreach (var e in Fails.Where(e => !e.Used && e.Kind == "ok").ToList())
        {
            // Candidates are presses from 0.1 seconds after the message to each skill's WinOf
            // window before it.
            var cand = PendingList.Where(q => q.K < Skills.Count && q.T - 0.1 <= e.T && e.T <= q.T + WinOf(Skills[q.K])).ToList();
            if (cand.Count == 0)
            {
                if (now - e.T > 0.4)   // 기다리는 키 없이 뜬 글
                {
                    e.Used = true;
                    OrphanOk(e, now);
                }
                continue;
            }
            e.Used = true;
            Pending pd = null; bool learn = false, foreign = false, byName = false;
            var sig = e.Sig;
            if (sig != null && sig.Width < 20) sig = null;   // 폭이 좁은 글은 이름 모양으로 쓰지 않음
            if (sig != null)
            {
                var sc = cand.Where(q => Sigs.ContainsKey(Skills[q.K].N))
                             .Select(q => (S: MessageReader.SigScore(sig, Sigs[Skills[q.K].N]), q))
                             .OrderByDescending(x => x.S).ToList();
                if (sc.Count > 0 && sc[0].S >= Rules.SigThr)
                { pd = sc[0].q; byName = true; Dbg($"  글의 스킬 이름 = {Skills[pd.K].N} (일치 {sc[0].S:0.00})"); }
                else
                {
                    string best = null; double bestS = 0.0;
                    foreach (var kv in Sigs)
                    {
                        double s = MessageReader.SigScore(sig, kv.Value);
                        // Ties in score go to the ordinally larger name, so the result does not
                        // depend on dictionary order.
                        if (best == null || s > bestS || (s == bestS && string.CompareOrdinal(kv.Key, best) > 0)) { bestS = s; best = kv.Key; }
                    }
                    // A strong match to a skill that was not pressed means the message belongs to
                    // something else.
                    if (best != null && bestS >= 0.9 && cand.All(q => Skills[q.K].N != best))
                    { Dbg($"  글의 스킬 이름 = {best} (일치 {bestS:0.00}) → 지금 누른 스킬이 아니라 무시"); foreign = true; }
                    if (sc.Count > 0 && sc[0].S < Rules.SigThr && (best == null || bestS < 0.9) && cand.Any(q => e.T - q.T >= 0 && e.T - q.T <= 2.0))
                        Dbg($"  → {Skills[cand[0].K].N} 외웠습니다 글이 떴지만 이름 모양이 배운 것과 다름 (일치 {sc[0].S:0.00})");
                }
            }
            if (foreign) continue;
            if (pd == null)
            {
                var imm = cand.Where(q => e.T - q.T >= 0 && e.T - q.T <= Rules.ImmSec).ToList();
                if (imm.Count > 0)
                {
                    // 이름 모양을 아는 스킬은 쿨타임 없는 스킬 키가 같이 눌렸으면 그 스킬 글로 봄
                    var list = sig == null ? imm : imm.Where(q => !Sigs.ContainsKey(Skills[q.K].N) || !FreeKeyNear(q.K, e.T)).ToList();
                    if (list.Count == 0) { Dbg("  (글의 이름 모양이 누른 스킬과 다르고 쿨타임 없는 스킬 키도 눌려 있어 그 스킬 글로 보고 무시)"); continue; }
                    // Prefers Fresh presses, newest first.
                    pd = list.Any(Fresh) ? list.Where(Fresh).MaxBy(q => q.T) : list.MaxBy(q => q.T);
                    // A shape is learned only when exactly one press explains the message and no
                    // other key was pressed nearby.
                    learn = sig != null && imm.Count == 1 && cand.Count == 1 && !OtherKeyNear(pd.K, e.T);
                }
                else
                {
                    var late = cand.Where(q => sig == null || !Sigs.ContainsKey(Skills[q.K].N)).ToList();
                    if (late.Count == 0) { Dbg("  (늦게 뜬 '외웠습니다' 글이 누른 스킬의 이름 모양과 달라 무시)"); continue; }
                    pd = late.MaxBy(q => q.T);
                    learn = sig != null && cand.Count == 1 && !OtherKeyNear(pd.K, e.T);
                }
            }
            var sk = Skills[pd.K];
            if (learn && !Sigs.ContainsKey(sk.N)) { Sigs[sk.N] = sig; Cfg.Sigs2[sk.N] = sig.ToPngBase64(); Dbg($"  {sk.N} 의 글 모양을 기억함 (이후 이름으로 구분)"); Save?.Invoke(); }
            PendingList.Remove(pd);
            // The skill was still cooling when pressed. Only a name-confirmed, immediate message
            // restarts it.
            if (pd.Tent == null && (pd.Left > 1 || now < sk.Until - 1))
            {
                // 이름 모양으로 확인되고 바로 뜬 글이면 바가 틀린 것으로 보고 새로 시작
                if (byName && e.T - pd.T >= 0 && e.T - pd.T <= Rules.ImmSec)
                {
                    if (R.Formula.GetValueOrDefault(sk.N) == "mana") SetManaCd(sk, pd.T);
                    Dbg($"  ({sk.N}: 바는 쿨타임 중({Math.Max(pd.Left, sk.Until - now):0.0}초 남음)이었지만 게임에서 바로 써짐 → 바가 틀려 새로 시작)");
                }
                else
                {
                    Dbg($"  → {sk.N} 쿨타임 중({Math.Max(pd.Left, sk.Until - now):0.0}초 남음) 재입력, 초기화하지 않음");
                    continue;
                }
            }
            sk.Unk = false;
            // A message later than Rules.ImmSec after the press starts the cooldown from the
            // message time instead.
            double cast = e.T - pd.T <= Rules.ImmSec ? pd.T : e.T;   // 글이 늦으면 글의 시각으로 계산
            sk.Until = cast + CdOf(sk) - Rules.StartAdj;
            StartBuff(sk, cast);
            Dbg($"  → {sk.N} 쿨타임 시작 (외웠습니다 확인, 키 입력 후 {e.T - pd.T:0.00}초)");
        }
        // 기다리는 키: 못 씀 글과 짝짓고, 글이 안 뜨면 시간이 지난 뒤 정리
        foreach (var pd in PendingList.ToList())
        {
            if (pd.K >= Skills.Count) { PendingList.Remove(pd); continue; }
            var sk = Skills[pd.K];
            double win = WinOf(sk);
            var hits = Fails.Where(x => !x.Used && x.Kind == "fail" && pd.T - 0.1 <= x.T && x.T <= pd.T + Math.Min(win, 2.0)
                && !PendingList.Any(o => o != pd && pd.T < o.T && o.T <= x.T + 0.1 && (o.K == pd.K || (o.K < Skills.Count && !o.Chat && Skills[o.K].Cd > 0)))).ToList();
            if (hits.Count > 0)
            {
                var fe = hits[0];
                fe.Used = true;
                // 같이 누른 다른 스킬의 글일 수 있으면 「N초 후」 숫자로 가림
                var rivals = FailRivals(pd.K, fe.T);
                bool near = R.PanelFirst && OtherKeyNear(pd.K, fe.T, 0.6);
                if (rivals.Count > 0 || near)
                {
                    int? fn = null;
                    try { if (fe.Sig != null) fn = FailNum.Read(fe.Sig, null); } catch { }
                    // A number longer than this skill's cooldown cannot be its own.
                    bool tooLong = fn is int n1 && n1 > CdOf(sk) + 1;
                    bool doubt = fn == null || near || rivals.Any(o => o.Unk || (o.Until - fe.T >= fn.Value - 1.5 && o.Until - fe.T <= fn.Value + 1.0));
                    // Mine means the bar's remaining time already matches the message.
                    bool mine = fn is int n3 && pd.Tent == null && Math.Abs(sk.Until - fe.T - (n3 - 0.5)) <= 1.5;
                    if (tooLong || (doubt && !mine))
                    {
                        // A tentative press stays pending and expires through the no-message path
                        // below.
                        if (pd.Tent == null) PendingList.Remove(pd);
                        Dbg($"  ({sk.N}: 「{fn?.ToString() ?? "?"}초 후」 글은 같이 누른 다른 스킬 것으로 보임 → 그대로 둠)");
                        continue;
                    }
                }
                Dbg($"  → {sk.N} 못 씀 글 감지");
                _lastFail[pd.K] = fe;
                PendingList.Remove(pd);
                Revert(pd);
                // The bar said ready but the game refused, so the remaining time is unknown until
                // the number is read.
                if (now >= sk.Until && sk.Cd > 0) { sk.Unk = true; ResyncFromFail(pd.K, fe); }
                else if (sk.Cd > 0 && sk.Until - now <= 6) ResyncFromFail(pd.K, fe);   // 쿨타임 끝 무렵: 글의 숫자로 맞춤
                continue;
            }
            // Press-start skills have no success message, so distinct text keys around the press
            // within Rules.PressTxt mark it as chat.
            if (Rules.PressStart.Contains(sk.N) && !pd.Chat
                && TxtHist.Where(x => pd.T - Rules.PressTxt[0] <= x.T && x.T <= pd.T + Rules.PressTxt[1]).Select(x => x.N).Distinct().Count() >= (int)Rules.PressTxt[2])
            { PendingList.Remove(pd); Revert(pd); Dbg($"  ({sk.N}: 누른 앞뒤로 다른 글자 키가 있어 채팅으로 봄 → 쿨타임 거둠)"); continue; }
            if (Rules.PressStart.Contains(sk.N) && !pd.Chat && now - pd.T > win)
            {
                PendingList.Remove(pd);
                // After the window, the press counts as the cast if the skill was ready or nearly
                // so.
                if (pd.Left <= 1) { sk.Unk = false; if (pd.Tent == null) sk.Until = pd.T + CdOf(sk) - Rules.StartAdj;
                    Dbg($"  ({sk.N}: 누른 것으로 쿨타임 확정 — 원래 「외웠습니다」 글이 없는 스킬)"); }
                continue;
            }
            if (now - pd.T > win && pd.Chat) { PendingList.Remove(pd); Dbg($"  ({sk.N}: 채팅 중 누른 키, 스킬 글이 없어 쿨타임 안 돎)"); continue; }
            if (now - pd.T > win)
            {
                Dbg($"  → {sk.N} 글이 안 떠서 무시");
                PendingList.Remove(pd);
                if (KeepChance(pd)) continue;      // 확률 실패 — 글 없이도 쿨타임이 돎
                // 글이 계속 안 읽히면 메시지 창 영역이 틀린 것으로 보고 누른 것으로 시작
                if (!Rules.NomsgKeep.Contains(sk.N) && sk.Cd > 0) NomsgRun++;
                if (NomsgRun == Rules.NomsgBad) Dbg($"스킬 키를 {Rules.NomsgBad}번 눌렀는데 상태창 글이 하나도 안 읽힘 → 메시지 창 영역이 맞지 않는 것 같음 (누르면 쓴 것으로 보고 쿨타임 시작)");
                // Once NomsgRun reaches Rules.NomsgBad, ready skills start on the press, because
                // messages are no longer being read.
                if (NomsgRun >= Rules.NomsgBad && sk.Cd > 0 && pd.Left <= 1) { sk.Unk = false; sk.Until = pd.T + CdOf(sk) - Rules.StartAdj; }
                else if (Rules.NomsgKeep.Contains(sk.N) && sk.Cd > 0 && pd.Left <= 1) { sk.Unk = false; sk.Until = pd.T + CdOf(sk) - Rules.StartAdj; Dbg($"  ({sk.N}: 글이 잘 안 뜨는 스킬이라 누른 것으로 쿨타임 시작)"); }
                else if (pd.Tent != null && _lastFail.TryGetValue(pd.K, out var lf) && lf.T > pd.T + 0.05)
                { sk.Unk = false; Dbg($"  ({sk.N}: 글은 못 읽었지만 다시 누른 키에 「N초 후」 글이 떠 쓴 것으로 봄 → 쿨타임 유지)"); if (sk.Cd > 0) ResyncFromFail(pd.K, lf); }
                else Revert(pd);
            }
        }
        // 디버프: 쿨타임이 새로 시작되면 저주 시간도 시작
        foreach (var sk in Skills)
            if (R.DebuffDur.TryGetValue(sk.N, out var dur) && sk.Until != sk.Du)
            {
                sk.Du = sk.Until;
                if (sk.Until > now)
                {
                    double cast = sk.Until + Rules.StartAdj - CdOf(sk);
                    // Under PanelFirst, a cast more than 3 seconds old is a late correction, not a
                    // new use.
                    if (!R.PanelFirst || now - cast <= 3) { sk.DebuffUntil = cast + dur; Dbg($"  {sk.N} 저주 시작 ({(int)dur}초)"); }
                }
            }
        // 게임 패널로 판정할 때: 쿨타임이 새로 시작되면 버프도 시작
        if (R.PanelFirst)
        {
            foreach (var sk in Skills)
            {
                if (!R.Buff.TryGetValue(sk.N, out var buf) || !buf.msg || sk.Until == sk.Bu) continue;
                sk.Bu = sk.Until;
                if (sk.Until <= now || !PanelOnly) continue;
                double cast = sk.Until + Rules.StartAdj - CdOf(sk);
                // The buff starts only for a cast at most 3 seconds old, and only if it ends more
                // than 1 second past the current buff end.
                if (now - cast > 3 || cast + buf.dur <= sk.BuffUntil + 1) continue;
                sk.BuffUntil = cast + buf.dur; Dbg($"  → {sk.N} 버프 시작 ({(int)buf.dur}초)");
            }
        }
        try { WatchManaDrop(now); } catch { }   // 마력 실제 감소 확인
        PanelRestore();                         // 게임 패널이 정한 쿨타임으로 되돌림
        // 도사 파력무참'극 감시: 사용 뒤 60초 동안 힐격 글이 읽히는지 기록
        if (Cfg.Job == "도사")
        {
            var gs = Skills.FirstOrDefault(s => s.N == Rules.GyeokName);
            if (gs != null)
            {
                // A rise in Until of more than 1 second while not panel-owned counts as a new use
                // and starts a 60-second watch.
                if (!PanelOwned(gs) && gs.Until > _gyeokPrevUntil + 1.0) { GyeokWatchFrom = now; GyeokSince = 0; }
                _gyeokPrevUntil = gs.Until;
            }
        }
        if (!double.IsNaN(GyeokWatchFrom) && now - GyeokWatchFrom >= 60)
        {
            if (GyeokSince == 0) Dbg("  파력무참'극 뒤 60초 동안 힐격 글이 한 번도 안 읽힘");
            GyeokWatchFrom = double.NaN;
        }
        SyncShared();                               // 쿨타임을 같이 쓰는 스킬끼리 맞춤
    }

    // 공유 그룹에서 새로 시작된 스킬의 쿨타임을 나머지에도 적용
    void SyncShared()
    {
        // R.Shared groups skills that share one cooldown.
        foreach (var grp in R.Shared)
        {
            var members = Skills.Where(s => grp.Contains(s.N)).ToList();
            if (members.Count < 2)
            {
                // Groups with fewer than two skills in the list only record their times.
                foreach (var s in members) _sharedSeen[s.N] = s.Until;
                continue;
            }
            Skill lead = null;
            // The lead is the member whose Until rose by more than 0.05 since the last pass. If
            // several rose, it is the one ending latest.
            foreach (var s in members)
                if (s.Until > _sharedSeen.GetValueOrDefault(s.N, double.MinValue) + 0.05 && (lead == null || s.Until > lead.Until))
                    lead = s;
            if (lead != null)
                foreach (var s in members)
                    if (s != lead && Math.Abs(s.Until - lead.Until) > 0.05)
                    {
                        // For example, A newly at 200 and B at 150 give B 200.
                        s.Until = lead.Until;
                        s.Unk = false;
                        Dbg($"  → {s.N}: {lead.N} 와 쿨타임을 같이 씀 → 같이 맞춤");
                    }
            // Recorded after copying, so copied values are not seen as new starts next pass.
            foreach (var s in members) _sharedSeen[s.N] = s.Until;
        }
    }
}
