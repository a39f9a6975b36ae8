/*
 * Loads per-class rule data once from the embedded jobs.json and exposes its shared constants as
 * static fields. A Rules instance copies one job's tables into dictionaries and lists. An unknown
 * job name falls back to the default job, and the common skills are merged into Db. The static
 * fields read Root while the type initializes, so every listed key must exist, or the first use of
 * Rules throws. FixGlyph is a separate static helper that rewrites a skill object's glyph fields
 * from the same table.
 */
namespace Misazo;

using System.Text.Json.Nodes;

/// <summary>직업별 규칙(jobs.json) — 숫자가 전부 거기 있다가 옮겨 온다</summary>
public sealed class Rules
{
    /// <summary>
    /// Static initializers run top to bottom, so this must stay above every field that reads C;
    /// declared lower, Root would still be null when they run.
    /// </summary>
    public static readonly JsonObject Root = Load();              // 같은 폴더에 들고 있으면 보여지니 숨긴다
    private static JsonObject Load()
    {
        // A missing resource gives null here, which makes Parse throw, so the whole type fails to
        // initialize.
        using var s = typeof(Rules).Assembly.GetManifestResourceStream("jobs.json")!;
        return JsonNode.Parse(s)!.AsObject();
    }
    private static JsonObject C => Root["consts"]!.AsObject();
    public static double D(string k) => C[k]!.GetValue<double>();
    public static int I(string k) => C[k]!.GetValue<int>();
    public static HashSet<string> Set(string k) => C[k]!.AsArray().Select(x => x!.GetValue<string>()).ToHashSet();

    public static readonly HashSet<string> NomsgKeep = Set("NOMSG_KEEP");
    public static readonly HashSet<string> PressStart = Set("PRESS_START");
    public static readonly HashSet<string> Chance = Set("CHANCE");
    public static readonly HashSet<string> ChatOpen = Set("CHAT_OPEN");
    public static readonly HashSet<string> TxtKeys = Set("TXT_KEYS");
    public static readonly HashSet<string> FloodSkills = Set("FLOOD_SKILLS");
    public static readonly HashSet<string> NoUlt = Set("NO_ULT");
    public static readonly double RangedWin = D("RANGED_WIN");
    public static readonly double DefWin = D("DEF_WIN");
    public static readonly double FloodWin = D("FLOOD_WIN");
    public static readonly double FloodMinCd = D("FLOOD_MIN_CD");
    public static readonly double StartAdj = D("START_ADJ");
    public static readonly double ResyncMinCd = D("RESYNC_MIN_CD");
    public static readonly double TypingSec = D("TYPING_SEC");
    public static readonly double TxtWin = D("TXT_WIN");
    public static readonly double ImmSec = D("IMM_SEC");
    public static readonly double SigThr = D("SIG_THR");
    public static readonly double CdFixMax = D("CD_FIX_MAX");
    public static readonly double CdFixFrac = D("CD_FIX_FRAC");
    public static readonly double ComboWin = D("COMBO_WIN");
    public static readonly int NomsgBad = I("NOMSG_BAD");
    public static readonly int TxtN = I("TXT_N");
    public static readonly int CdLearnN = I("CD_LEARN_N");
    public static readonly int GyeokMax = I("GYEOK_MAX");
    public static readonly double[] PressTxt = C["PRESS_TXT"]!.AsArray().Select(x => x!.GetValue<double>()).ToArray();
    /// <summary>
    /// GYEOK_CD is read by position: [0] is a string, and [1] to [3] are numbers that feed
    /// GyeokStep, GyeokMinLeft and GyeokMaxCut.
    /// </summary>
    public static readonly string GyeokName = C["GYEOK_CD"]![0]!.GetValue<string>();
    public static readonly string GyeokOld = C["GYEOK_OLD"]!.GetValue<string>();
    public static readonly double GyeokStep = C["GYEOK_CD"]![1]!.GetValue<double>();
    public static readonly double GyeokMinLeft = C["GYEOK_CD"]![2]!.GetValue<double>();
    public static readonly double GyeokMaxCut = C["GYEOK_CD"]![3]!.GetValue<double>();
    /// <summary>
    /// Each entry must be a two-element array of an int then a string.
    /// </summary>
    public static readonly List<(int lv, string s)> GyeokBuiltin =
        C["GYEOK_BUILTIN"]!.AsArray().Select(x => (x![0]!.GetValue<int>(), x[1]!.GetValue<string>())).ToList();
    public static readonly bool Tentative = C["TENTATIVE"]!.GetValue<bool>();
    public static readonly double ManaPerSec = 0.42;
    /// <summary>
    /// YongRed and YongNames pair by index and must keep the same length (8); index 0 has 0.
    /// </summary>
    public static readonly int[] YongRed = { 0, 10, 15, 20, 25, 30, 35, 40 };
    public static readonly string[] YongNames = { "안 낌", "용겸제삼봉 (10%)", "용겸제사봉 (15%)", "용겸제오봉 (20%)", "용겸제육봉 (25%)", "용겸제칠봉 (30%)", "용겸제팔봉 (35%)", "용겸제구봉 (40%)" };
    /// <summary>
    /// Takes whichever is smaller, the fraction of the cooldown or CdFixMax; e.g. with CdFixFrac
    /// 0.1 and CdFixMax 2, a 30 s cooldown gives min(2, 3) = 2, and a 10 s one gives 1.
    /// </summary>
    public static double CdFixLim(double cd) => Math.Min(CdFixMax, cd * CdFixFrac);

    public string Job { get; }
    public readonly Dictionary<string, string> Formula = new();
    public readonly Dictionary<string, double> DebuffDur = new();
    public readonly HashSet<string> Ranged = new();
    public readonly List<List<string>> Shared = new();
    public readonly Dictionary<string, double> MsgWin = new();
    public readonly Dictionary<string, (double dur, bool msg)> Buff = new();
    public readonly List<(string n, double cd)> Db = new();

    public Rules(string job)
    {
        var jobs = Root["jobs"]!.AsObject();
        // The JOB_DEFAULT entry is not checked, so it must exist in jobs; Job holds the name
        // actually used.
        if (!jobs.ContainsKey(job)) job = C["JOB_DEFAULT"]!.GetValue<string>();
        Job = job;
        var j = jobs[job]!.AsObject();
        // formula, debuff, ranged, msg_win, buff and db are required, and a missing one throws
        // here.
        foreach (var kv in j["formula"]!.AsObject()) Formula[kv.Key] = kv.Value!.GetValue<string>();
        foreach (var kv in j["debuff"]!.AsObject()) DebuffDur[kv.Key] = kv.Value!["dur"]!.GetValue<double>();
        foreach (var v in j["ranged"]!.AsArray()) Ranged.Add(v!.GetValue<string>());
        foreach (var kv in j["msg_win"]!.AsObject()) MsgWin[kv.Key] = kv.Value!.GetValue<double>();
        // msg is true only when the entry sets it to true; an absent flag counts as false.
        foreach (var kv in j["buff"]!.AsObject()) Buff[kv.Key] = (kv.Value!["dur"]!.GetValue<double>(), kv.Value!["msg"]?.GetValue<bool>() == true);
        // shared and key_fixed are optional and leave empty collections; groups that are not
        // arrays are skipped.
        if (j["shared"] is JsonArray sh)
            foreach (var grp in sh) if (grp is JsonArray ga) Shared.Add(ga.Select(x => x!.GetValue<string>()).ToList());
        PanelFirst = j["panel_first"]?.GetValue<bool>() == true;
        // PanelFast is always true whenever PanelFirst is.
        PanelFast = PanelFirst || j["panel_fast"]?.GetValue<bool>() == true;
        KeyFixed = j["key_fixed"] is JsonArray kf
            ? kf.Select(x => x!.GetValue<string>()).ToHashSet() : new HashSet<string>();
        // The job's entries go in first, and COMMON_SKILLS adds only names the job lacks, so a
        // job's own cooldown wins over the common one.
        foreach (var d in j["db"]!.AsArray()) Db.Add((d!["n"]!.GetValue<string>(), d["cd"]!.GetValue<double>()));
        var have = Db.Select(x => x.n).ToHashSet();
        foreach (var c in C["COMMON_SKILLS"]!.AsArray())
            if (!have.Contains(c!["n"]!.GetValue<string>())) Db.Add((c["n"]!.GetValue<string>(), c["cd"]!.GetValue<double>()));
    }

    /// <summary>글이 안 읽히면 바로 포기하지 않고 일정 시간은 기다린다 (원거리 스킬은 따로)</summary>
    public double WinOf(string n) => MsgWin.TryGetValue(n, out var w) ? w : Ranged.Contains(n) ? RangedWin : DefWin;

    /// <summary>글자 자리(g)가 이름 첫 글자 그대로면 직업 표(db)의 자리와 모양으로 바로잡는다</summary>
    public static void FixGlyph(string job, JsonObject s)
    {
        // An empty or missing name leaves s unchanged.
        var n = s["n"]?.GetValue<string>() ?? "";
        if (n == "") return;
        var first = n[..1];
        // A missing g counts as the first character, so the skill is treated as not yet set.
        var g0 = s["g"]?.GetValue<string>() ?? first;
        if (g0 != first) return;                                 // 사용자가 자리를 바로잡았으면 그 값을 쓴다
        // Finds the first db entry with the same name in the raw table; an unknown job or name
        // gives null, and the method returns.
        var cand = (Root["jobs"]?[job]?["db"] as JsonArray)?
            .FirstOrDefault(d => d?["n"]?.GetValue<string>() == n);
        var g1 = cand?["g"];
        if (g1 == null) return;                                  // 표가 아직 못 정한 스킬 (기본)
        // The table entry must have both g and an array c, and its g must differ from the first
        // character; otherwise s is left untouched.
        if (cand?["c"] is not JsonArray c1 || g1.GetValue<string>() == first) return;   // 읽은 자리가 곧 표준 → 그대로 둠
        s["g"] = g1.GetValue<string>();
        // c is cloned because the table node already has a parent and stays shared across calls.
        s["c"] = c1.DeepClone();
    }

    public readonly bool PanelFirst;    // 시전 글 옆 뱃지가 없는 직업
    public readonly bool PanelFast;     // PanelFirst + 뱃지 있어도 글 없으면 바로 보는 직업
    /// <summary>
    /// Empty when key_fixed is absent.
    /// </summary>
    public readonly HashSet<string> KeyFixed;
}

/// <summary>스킬 설정(이름·쿨타임·단축키)</summary>
public sealed class SkillCfg
{
    public string N = "";        // 스킬 이름
    public double Cd;            // 쿨타임(초)
    public string? Hk;           // 단축키(있으면)
}

/// <summary>CD 학습 결과(읽은 값·오차 범위·비교한 글 수)</summary>
public sealed class CdLearnEntry
{
    public double Cd;
    public double Lo, Hi;
    public int N;
}
