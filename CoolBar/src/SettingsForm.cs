/*
 * Draws the whole settings window by hand and keeps edits in working copies until they are
 * applied. Working state (the skill list Sk, the value map V, FxOff, DurOff and RowOrd) is loaded
 * from _cfg.Raw by LoadWork and copied by Snap. Changes and Revert compare against that copy, and
 * Apply writes everything back and tells the bar. Render rebuilds the screen after every tab
 * switch or structural edit: it paints a background bitmap once and lets the active tab builder
 * register per-paint callbacks (_live) and hit rectangles (_hots). OnPaint copies the bitmap and
 * runs the callbacks. The mouse handlers route presses to the topmost hit rectangle and handle
 * dragging skills onto key cells, the trash cell or order cells.
 */
using System.Drawing.Drawing2D;
using System.Text.Json.Nodes;
using Misazo;
using Misazo.Art;

/// <summary>설정 창. 화면은 전부 직접 그린다 (양피지 느낌).
/// NoActivate 이면 띄울 때 포커스를 가져가지 않는다.</summary>
internal sealed class SettingsForm : Form
{
    /// <summary>
    /// The bar supplies the engine, key capture, region pickers, logging and ApplySettings. When
    /// the form closes it is told, unless ShotOnly is set.
    /// </summary>
    private readonly BarForm _bar;
    /// <summary>
    /// Raw is the live JSON settings tree. Most edits reach it only through Apply, but glyph
    /// memory, cheom_cd removal and hunt log clearing write into it directly.
    /// </summary>
    private readonly Settings _cfg;
    /// <summary>
    /// When set, FormClosed skips _bar.SettingsClosed, so a window opened for capture does not
    /// disturb the bar's state.
    /// </summary>
    public bool ShotOnly;            // 시험용으로 띄운 창 (닫혀도 바에 알리지 않는다)
    /// <summary>
    /// Static, read by ShowWithoutActivation, so it applies to every instance shown while it is
    /// set.
    /// </summary>
    public static bool NoActivate;
    /// <summary>
    /// Set once in the constructor and clamped to 0.7–1.15. Every design coordinate passes through
    /// S to become pixels, so changing K after Render would misplace the hit rectangles.
    /// </summary>
    private readonly double K = 1.0; // 화면 크기에 맞춘 배율

    // 작업 중인 값 (적용 버튼을 누르기 전까지는 바에 보이지 않는다)
    private List<JsonObject> Sk = new();
    /// <summary>
    /// Values are boxed bool, int or string depending on the key, as set in LoadWork. Apply,
    /// Toggle, Slider and Entry cast without checking, so a key must keep the type it started with.
    /// </summary>
    private readonly Dictionary<string, object> V = new();
    /// <summary>
    /// Deep-copied skill list taken by Snap. Changes compares against it and Revert restores from
    /// it.
    /// </summary>
    private List<JsonObject> _origSk = new();
    /// <summary>
    /// Shallow copy of V from Snap. The values are immutable boxes, so sharing them is enough.
    /// </summary>
    private Dictionary<string, object> _origV = new();
    /// <summary>
    /// Names whose buff flash is turned off. Chips toggles membership, and Apply saves the set
    /// sorted ordinally.
    /// </summary>
    private HashSet<string> FxOff = new();
    /// <summary>
    /// Debuff names whose duration display is turned off. This set is edited and saved the same way
    /// as FxOff.
    /// </summary>
    private HashSet<string> DurOff = new();
    /// <summary>
    /// Skill names in the user's one-row order for the current job. An empty list means keyboard
    /// order, and Apply then removes the job's entry from row_order.
    /// </summary>
    private List<string> RowOrd = new();

    /// <summary>
    /// One of skill, judge, game, hunt or look. Any other value falls through to TabLook in Render.
    /// </summary>
    private string _tab = "skill";
    /// <summary>
    /// Status line written by GrabExe and drawn live on the game tab.
    /// </summary>
    private string _note = "";
    /// <summary>
    /// When non-empty, it replaces the footer's change counter with this message. SetJob sets it
    /// and clears it.
    /// </summary>
    private string _jnote = "";

    // 그림
    private Bitmap? _bg;
    /// <summary>
    /// Non-null only while Render runs. Im, Tx, Box and the other helpers that use G! must be
    /// called from inside a tab builder, never from a paint callback.
    /// </summary>
    private Graphics? G;
    /// <summary>
    /// Cleared by every Render and run in order on every paint. The footer counter, button states,
    /// lamps and logs stay current without rebuilding the bitmap.
    /// </summary>
    private readonly List<Action<Graphics>> _live = new();      // 그릴 때마다 다시 그리는 것 (버튼 · 기록 · 표시등)
    /// <summary>
    /// Order matters: HotAt scans from the end, so a rectangle added later wins where two overlap.
    /// </summary>
    private readonly List<Hot> _hots = new();
    /// <summary>
    /// Hot under the cursor, so OnMouseMove can fire Leave on the old one before Enter on the new
    /// one.
    /// </summary>
    private Hot? _hover;
    /// <summary>
    /// Hot where the left button went down. Its Click runs only if the release is still inside its
    /// rectangle.
    /// </summary>
    private Hot? _pressed;
    /// <summary>
    /// Keyed by hotkey string. DropTarget returns the key, which Place then assigns to the dragged
    /// skill.
    /// </summary>
    private readonly Dictionary<string, Rectangle> _kcells = new();  // 자판의 키 칸 (끌어 놓을 자리)
    /// <summary>
    /// Keyed "ord:N", where N is the position in OrdList. OnMouseUp parses N back for OrdMove.
    /// </summary>
    private readonly Dictionary<string, Rectangle> _ocells = new();  // 한 줄 순서 화면의 스킬 칸
    private Rectangle? _trash;        // 스킬을 여기 놓으면 단축키를 지운다
    /// <summary>
    /// Created by a press on a skill. It stays a pending click until the pointer moves far enough,
    /// then becomes a real drag with On set.
    /// </summary>
    private Drag? _drag;
    /// <summary>
    /// Ticks every 400 ms to repaint, so the lamps, the log and the change counter refresh without
    /// input.
    /// </summary>
    private readonly System.Windows.Forms.Timer _ui = new() { Interval = 400 };

    // 한 줄 배치를 직접 정하는 화면 (끌어서 옮김·단추로 옮김)
    private int _ordSel = -1;                                           // 옮길 스킬의 Sk 자리 (-1 = 고른 것 없음)
    /// <summary>
    /// True while the look tab shows the order editor instead of its normal content. TabLook resets
    /// it when the order mode is not the one-row mode.
    /// </summary>
    private bool _ordEdit;                                              // 순서를 직접 정하는 화면

    // 누르고 있으면 되풀이하는 버튼
    private readonly System.Windows.Forms.Timer _rep = new();
    /// <summary>
    /// Command repeated by _rep while a repeat button is held. It is cleared by StopRepeat on leave
    /// or release.
    /// </summary>
    private Action? _repCmd;

    // 게임 연동 탭의 메시지 창 영역 표시가 바뀌면 다시 그린다
    private bool? _regDrawn;
    /// <summary>
    /// Sk index whose hotkey cell shows the press-a-key prompt, or -1 when none.
    /// </summary>
    private int _capIdx = -1;
    /// <summary>
    /// True while the hunt start/stop hotkey is waiting for a key press.
    /// </summary>
    private bool _hcap;

    // 팝업으로 띄운 선택지
    private PopupList? _popup;

    // 밝은 양피지 칸 색 → 판 그림에 쓸 색
    private static readonly Dictionary<string, Color> Parch = new()
    {
        ["#fbf1d6"] = Color.FromArgb(240, 208, 150), ["#fff3d0"] = Color.FromArgb(250, 224, 166),
        ["#f3e0b0"] = Color.FromArgb(232, 196, 136), ["#fdf5e2"] = Color.FromArgb(246, 222, 176)
    };

    // 표준 창 크기 (K 로 실제 크기에 맞춘다)
    private const int BW = 1200;   // 표준 폭
    /// <summary>
    /// Design height. Together with the design width it sets the bitmap size S(BW)×S(BH) and the
    /// content area bounds.
    /// </summary>
    private const int BH = 780;    // 표준 높이
    private const string CInk = "#3e2410";
    private const string CSub = "#7a5a34";
    private const string CTitle = "#3a0e04";
    private const string CNav = "#5c280c";
    private const string CNavSub = "#74481e";
    private const string CFade = "#86602e";
    /// <summary>
    /// Sentinel entry appended to skill choice lists. Picking it opens a name prompt instead of
    /// copying a rule entry.
    /// </summary>
    private const string Custom = "직접 입력…";
    /// <summary>
    /// Scales a design coordinate and rounds it to whole pixels. For example, at K=0.8, S(34) gives
    /// 27.2, which rounds to 27.
    /// </summary>
    private int S(double v) => (int)Math.Round(v * K);

    /// <summary>
    /// Stored as the literal string under "order". Index 1 is the one-row mode that RowOrd and the
    /// order editor apply to.
    /// </summary>
    private static readonly string[] OrderModes = { "키보드 배치 (줄별)", "한 줄로 키보드 순서", "설정 목록 순서" };

    /// <summary>
    /// R is in pixels. Down gets the press point, Move gets points while the left button is held,
    /// and Click fires on a release inside R.
    /// </summary>
    private sealed class Hot { public Rectangle R; public Action? Enter, Leave, Click; public Action<Point>? Down, Move; public Cursor Cur = Cursors.Hand; }
    private sealed class Drag { public int I; public Point Start; public Point At; public bool On; public Action? Click; public Bitmap? Ghost; public string? Target; }
    // 판 버튼 상태 (St: 0 보통 · 1 올림 · 2 누름)
    private sealed class Btn { public Rectangle R; public UiArt.Plaque Kind; public double Fs; public int St; public string Label = ""; }

    /// <summary>
    /// The order of steps matters. The scale comes first, LoadWork fills V, and Snap runs before
    /// the order-mode override, so that override counts as one pending change. Render runs before
    /// the timers start.
    /// </summary>
    public SettingsForm(BarForm bar, Settings cfg)
    {
        _bar = bar;
        _cfg = cfg;
        var scr = Screen.FromControl(bar).Bounds;
        // Fit the 1200×780 design into the screen with margins. For 1366×768: 1306/1200=1.088 and
        // 618/780=0.792, so K=0.792. A 1920×1080 screen gives 1.19, which is clamped to 1.15.
        K = Math.Max(0.7, Math.Min(1.15, Math.Min((scr.Width - 60) / (double)BW, (scr.Height - 150) / (double)BH)));
        Text = "봉황 쿨타임 설정";
        Icon = bar.Icon;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.Manual;
        ClientSize = new Size(S(BW), S(BH));
        // Centred horizontally on the bar's screen and placed 10 px below its top. The X offset is
        // clamped so the window never starts left of the screen.
        Location = new Point(scr.X + Math.Max(0, (scr.Width - Width) / 2), scr.Y + 10);
        DoubleBuffered = true;
        BackColor = Pix.Hex("#3e2210");
        KeyPreview = true;
        // StartTab "order" has no tab of its own. It opens the look tab with the one-row editor
        // already shown.
        _tab = StartTab;
        bool order = _tab == "order";
        if (order) _tab = "look";
        LoadWork();
        Snap();
        if (order)
        {
            V["order"] = OrderModes[1];
            _ordEdit = true;
            // Preselects the third skill in row order. With fewer than three skills on keys this
            // yields -1, so nothing is selected.
            _ordSel = OrdList().Skip(2).FirstOrDefault(-1);
        }
        Render();
        _ui.Tick += (_, _) => TickUi();
        _ui.Start();
        // The first repeat tick comes after StartRepeat's 350 ms delay. Each tick then drops the
        // interval to 60 ms for fast repeats.
        _rep.Tick += (_, _) => { _rep.Interval = 60; _repCmd?.Invoke(); };
        // Clearing KeyCapture stops the bar from calling back into a closed form. The popup is
        // closed because it is owned separately.
        FormClosed += (_, _) =>
        {
            _ui.Stop();
            _rep.Stop();
            _bar.KeyCapture = null;
            ClosePopup();
            if (!ShotOnly) _bar.SettingsClosed();
        };
    }

    // ── 화면을 그리는 재료 ──

    private T Cfg<T>(string k, T def)
    {
        // Missing keys return the default. int and double go through Settings.Num with that
        // default, and other types use GetValue. Any conversion exception also falls back to the
        // default.
        var v = _cfg.Raw[k];
        if (v == null) return def;
        try
        {
            if (typeof(T) == typeof(int)) return (T)(object)(int)Settings.Num(v, (int)(object)def!);
            if (typeof(T) == typeof(double)) return (T)(object)Settings.Num(v, (double)(object)def!);
            return v.GetValue<T>();
        }
        catch { return def; }
    }

    /// <summary>
    /// Invariant culture, up to ten decimals, no trailing zeros. For example, 2.5 becomes "2.5",
    /// 3.0 becomes "3" and 0.125 becomes "0.125".
    /// </summary>
    private static string Fmt(double v) => v.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Fills every working copy from _cfg.Raw. Skills are deep-cloned so edits never touch Raw
    /// before Apply. It runs on open, after Apply and after a job switch.
    /// </summary>
    private void LoadWork()
    {
        Sk = (_cfg.Raw["skills"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Select(o => (JsonObject)o.DeepClone()).ToList();
        V["tent"] = Cfg("tentative", Rules.Tentative);
        V["resync"] = Cfg("resync_ocr", true);
        V["upd"] = Cfg("update_check", true);
        V["tele"] = Cfg("telemetry", false);
        V["snap"] = Cfg("snap_send", false);
        V["exp"] = Cfg("exp_on", false);
        V["gamevis"] = Cfg("bar_game_only", true);
        V["hauto"] = Cfg("hunt_auto", true);
        V["hhk"] = Cfg("hunt_hk", "");
        V["bufffx"] = Cfg("buff_fx", true);
        V["size"] = Cfg("size", 60);
        // Stored as a fraction but edited as a percentage. 0.95 becomes 95 here, and Apply divides
        // by 100 again.
        V["alpha"] = (int)Math.Round(Cfg("alpha", 0.95) * 100);
        V["status"] = Cfg("show_status", true);
        V["buffsep"] = Cfg("buff_sep", true);
        V["ultsep"] = Cfg("ult_sep", true);
        // The string icon_style becomes a bool. Apply maps true back to "pixel" and false to
        // "game".
        V["pixel"] = Cfg("icon_style", "pixel") == "pixel";
        V["panel"] = Cfg("panel_read", true);
        V["calc"] = Cfg("calc_on", true);
        var ord = Cfg("order", "");
        // An unknown or missing saved mode falls back to the first mode.
        V["order"] = OrderModes.Contains(ord) ? ord : OrderModes[0];
        V["gameonly"] = Cfg("game_only", true);
        // The executable list is edited as one comma-separated string and split again in Apply.
        V["exe"] = string.Join(", ", _cfg.GameExe);
        V["scan"] = Cfg("scan_ms", 25);
        // Mana values are kept as strings because the Stepper text boxes edit them directly.
        // ManaVal and PManaVal parse them back.
        V["mana"] = Fmt(Cfg("mana_man", 0.0));
        V["pmana"] = Fmt(Cfg("party_mana_man", 0.0));
        V["yong"] = Cfg("yong", 0);
        // A null array entry becomes "", so the set never holds nulls. A missing key gives an
        // empty set.
        FxOff = (_cfg.Raw["buff_fx_off"] as JsonArray)?.Select(x => x?.GetValue<string>() ?? "").ToHashSet() ?? new();
        DurOff = (_cfg.Raw["dur_off"] as JsonArray)?.Select(x => x?.GetValue<string>() ?? "").ToHashSet() ?? new();
        // The selection is reset because Sk indices may no longer refer to the same skills after a
        // reload.
        RowOrd = CfgRowOrd(); _ordSel = -1;
    }

    /// <summary>저장된 한 줄 배치 순서 (직업별)</summary>
    private List<string> CfgRowOrd() =>
        (_cfg.Raw["row_order"] as JsonObject)?[_cfg.Job] is JsonArray a
            ? a.Select(x => x?.GetValue<string>() ?? "").ToList() : new();

    /// <summary>
    /// Skills are deep-copied because rows are mutated in place. V is copied shallowly because its
    /// values are replaced, not mutated.
    /// </summary>
    private void Snap()
    {
        _origSk = Sk.Select(o => (JsonObject)o.DeepClone()).ToList();
        _origV = new(V);
    }

    /// <summary>
    /// The comparison key for a skill row is name, hotkey, cooldown and image. Colour and glyph are
    /// not part of it, so changing only those is not counted.
    /// </summary>
    private static (string, string, double, string) SkKey(JsonObject o) =>
        (N(o), o["hk"]?.GetValue<string>() ?? "", Settings.Num(o["cd"]), o["img"]?.GetValue<string>() ?? "");
    private static string N(JsonObject o) => o["n"]?.GetValue<string>() ?? "";
    private static string Hk(JsonObject o) => o["hk"]?.GetValue<string>() ?? "";

    // 바뀐 설정 개수 (스킬은 이름별로 비교, 순서만 바뀌어도 하나로 센다)
    private int Changes()
    {
        // Counts pending edits. Each skill name added, removed, or differing in hotkey, cooldown
        // or image counts once, and only the first row per name is compared. For example, swapping
        // two skills' keys counts 2.
        var d1 = _origSk.Select(SkKey).ToList();
        var d2 = Sk.Select(SkKey).ToList();
        var g1 = d1.GroupBy(x => x.Item1).ToDictionary(g => g.Key, g => g.First());
        var g2 = d2.GroupBy(x => x.Item1).ToDictionary(g => g.Key, g => g.First());
        var n = g1.Keys.Union(g2.Keys).Count(k => !g1.TryGetValue(k, out var a) || !g2.TryGetValue(k, out var b) || !a.Equals(b));
        // If no skill differs by name but the name sequence does, the reorder counts as a single
        // change.
        if (n == 0 && !d1.Select(x => x.Item1).SequenceEqual(d2.Select(x => x.Item1))) n = 1;
        // Each V entry that differs from the snapshot adds one. Equals compares the boxed values,
        // so 95 against 95 is unchanged.
        foreach (var (k, v) in V) if (!_origV.TryGetValue(k, out var o0) || !Equals(o0, v)) n++;
        // The flash and duration sets are compared to Raw, not to a snapshot, since they are saved
        // only by Apply.
        if (!FxOff.SetEquals((_cfg.Raw["buff_fx_off"] as JsonArray)?.Select(x => x?.GetValue<string>() ?? "") ?? Enumerable.Empty<string>())) n++;
        if (!DurOff.SetEquals((_cfg.Raw["dur_off"] as JsonArray)?.Select(x => x?.GetValue<string>() ?? "") ?? Enumerable.Empty<string>())) n++;
        // The row order is compared to the saved value for the current job.
        if (!RowOrd.SequenceEqual(CfgRowOrd())) n++;
        return n;
    }

    /// <summary>
    /// Drops every unapplied edit without touching Raw. Key capture is cancelled first so a late
    /// key press cannot write into the restored rows.
    /// </summary>
    private void Revert()
    {
        _bar.KeyCapture = null;
        _capIdx = -1; _hcap = false;
        Sk = _origSk.Select(o => (JsonObject)o.DeepClone()).ToList();
        foreach (var (k, v) in _origV) V[k] = v;
        FxOff = (_cfg.Raw["buff_fx_off"] as JsonArray)?.Select(x => x?.GetValue<string>() ?? "").ToHashSet() ?? new();
        DurOff = (_cfg.Raw["dur_off"] as JsonArray)?.Select(x => x?.GetValue<string>() ?? "").ToHashSet() ?? new();
        RowOrd = CfgRowOrd(); _ordSel = -1;
        Render();
    }

    // ── 직업 규칙 ──

    private JsonObject Job => Rules.Root["jobs"][_cfg.Job].AsObject();  // 지금 직업 규칙
    /// <summary>
    /// Maps a skill name to its cooldown rule. The value "mana" selects ManaCd and any other value
    /// selects PartyCd in Db.
    /// </summary>
    private Dictionary<string, string> Formula => Job["formula"].AsObject().ToDictionary(kv => kv.Key, kv => kv.Value!.GetValue<string>());
    private HashSet<string> BuffNames => Job["buff"].AsObject().Select(kv => kv.Key).ToHashSet();
    private List<string> DebuffNames => Job["debuff"].AsObject().Select(kv => kv.Key).ToList();
    /// <summary>
    /// True when any formula uses own mana. This decides whether the game tab shows the mana step
    /// and how the third lamp behaves.
    /// </summary>
    private bool HasMana => Formula.Values.Contains("mana");

    /// <summary>직업 스킬 목록 + 공통 스킬. 계산식이 있는 스킬은 지금 마력으로 쿨타임을 채운다</summary>
    private List<JsonObject> Db()
    {
        // The job's skill list is cloned so the formula overwrite below does not alter Rules.
        // Common skills are added only when the job lacks a skill of the same name.
        var db = (Job["db"].AsArray().OfType<JsonObject>().Select(o => (JsonObject)o.DeepClone())).ToList();
        var names = db.Select(N).ToHashSet();
        foreach (var c in Rules.Root["consts"]["COMMON_SKILLS"].AsArray().OfType<JsonObject>())
            if (!names.Contains(N(c))) db.Add((JsonObject)c.DeepClone());
        var f = Formula;
        // Formula skills get their cooldown computed from the current working mana values, so the
        // list shows what Apply would save.
        foreach (var o in db)
            if (f.TryGetValue(N(o), out var rule)) o["cd"] = rule == "mana" ? ManaCd() : PartyCd();
        return db;
    }

    /// <summary>
    /// Parses an int, then a double truncated toward zero, then falls back to 0. Negatives are
    /// clamped to 0, so "12.7" gives 12 and "-3" gives 0.
    /// </summary>
    private int ManaVal() => int.TryParse((string)V["mana"], out var v) ? Math.Max(0, v)
        : double.TryParse((string)V["mana"], out var d) ? Math.Max(0, (int)d) : 0;
    /// <summary>
    /// Same parsing as ManaVal, applied to the party mana field.
    /// </summary>
    private int PManaVal() => int.TryParse((string)V["pmana"], out var v) ? Math.Max(0, v)
        : double.TryParse((string)V["pmana"], out var d) ? Math.Max(0, (int)d) : 0;
    // 마력 계산식: 마력 × 만당 초 × (1 − 무기 감소%) (최소 1초)
    private double ManaCd()
    {
        // An index outside Rules.YongRed means no reduction. This covers any stale yong value in
        // the settings.
        var r = (int)V["yong"]; var pct = r >= 0 && r < Rules.YongRed.Length ? Rules.YongRed[r] : 0;
        // Mana × ManaPerSec × (1 − pct/100), at least 1 second, rounded to one decimal with ties
        // to even. With 9 and a 20% reduction this is 9 × ManaPerSec × 0.8.
        return Math.Round(Math.Max(1.0, ManaVal() * Rules.ManaPerSec * (1 - pct / 100.0)), 1, MidpointRounding.ToEven);
    }

    /// <summary>백호의희원'첨: 파티원 마력 우선, 없으면 내 마력에 따라 변하는 쿨타임. 게임 글로 맞춘 값이 있으면 그것을 쓴다</summary>
    private double PartyCd(bool withLearned = true)
    {
        // A learned cooldown of at least 1 s takes precedence unless withLearned is false. The
        // game tab passes false to show the formula value.
        if (withLearned && _cfg.CheomCd is { } c && c >= 1) return Math.Round(c, 1, MidpointRounding.ToEven);
        var pm = PManaVal();
        // Party mana is used when it is positive, otherwise own mana, with a floor of 1 s. For
        // example, party 0 and own 7 gives 7.0.
        return Math.Round(Math.Max(1.0, pm > 0 ? pm : ManaVal()), 1, MidpointRounding.ToEven);
    }

    /// <summary>
    /// Builds the drawing description of a skill row. The colour falls back to grey unless "c"
    /// holds exactly three numbers, and the glyph falls back to the name's first character.
    /// </summary>
    internal static SkillLook Look(JsonObject o)
    {
        var n = N(o);
        var c = Color.FromArgb(90, 90, 90);
        if (o["c"] is JsonArray ca && ca.Count == 3)
            c = Color.FromArgb((int)Settings.Num(ca[0]), (int)Settings.Num(ca[1]), (int)Settings.Num(ca[2]));
        return new(n, o["g"]?.GetValue<string>() ?? (n.Length > 0 ? n[..1] : ""), c,
            Hk(o), Settings.Num(o["cd"]), o["img"]?.GetValue<string>() ?? "");
    }

    // ── 그리기 보조 ──

    private void Im(Bitmap b, double x, double y) => G!.DrawImageUnscaled(b, S(x), S(y));
    /// <summary>
    /// Draws at pixel coordinates, unlike Im, which scales design coordinates.
    /// </summary>
    private void ImPx(Bitmap b, int x, int y) => G!.DrawImageUnscaled(b, x, y);
    /// <summary>
    /// The anchor "w" left-aligns the text on the vertical middle. Any other anchor centres it on
    /// both axes.
    /// </summary>
    private void Tx(double x, double y, string s, double size = 10, bool bold = false, string fill = CInk, string anchor = "w")
        => TxG(G!, x, y, s, size, bold, fill, anchor);
    private void TxG(Graphics g, double x, double y, string s, double size, bool bold, string fill, string anchor = "w")
    {
        // w = 왼쪽 가운데 기준, 그 외 = 가운데 기준
        if (anchor == "w") UiArt.Text(g, S(x) + 4, S(y), s, size * K, bold, Pix.Hex(fill), "lm");
        else UiArt.Text(g, S(x), S(y), s, size * K, bold, Pix.Hex(fill), "mm");
    }
    /// <summary>네모글씨(픽셀 폰트) 가로 폭</summary>
    private double TxW(string s, double size, bool bold) => (UiArt.TextWidth(s, size * K, bold) + 8) / K;
    /// <summary>
    /// Large boxes filled with a parchment colour from Parch, or with the dark board colour, use
    /// carved bitmaps. Everything else, including any box under 30×18, uses a plain rounded box.
    /// </summary>
    private void Box(double x, double y, double w, double h, string fill, string? outline = null, double ow = 1, double r = 8)
    {
        // 양피지 색은 비트맵으로 그린다 (WinForms 색 기반 둥근 선의 네 귀 틈새 방지)
        // 작은 칸은 둥근 상자로 그린다
        if (w >= 30 && h >= 18)
            if (Parch.TryGetValue(fill, out var face) || fill == "#2a1208")
            {
                // The rim is 4 units for dark boards, 3 for thick outlines and 2 otherwise,
                // scaled, and never under 2 px.
                bool dark = fill == "#2a1208";
                int rw = Math.Max(2, S(dark ? 4.0 : ow >= 3 ? 3.0 : 2.0));
                Im(dark ? UiArt.Carved(S(w), S(h), rw, UiArt.Face.Bottom,
                        Color.FromArgb(34, 16, 6), Color.FromArgb(52, 26, 10), Pix.Hex(outline ?? "#b8884a"), Math.Min(4, r), true, false, K)
                    : UiArt.Carved(S(w), S(h), rw, UiArt.Face.Parchment,
                        face, face, Pix.Hex(outline ?? "#b8884a"), Math.Min(4, r), false, false, K), x, y);
                return;
            }
        // Without an outline the border width is 0. With one it is the scaled width, at least 1
        // px.
        Im(UiArt.RBox(S(w), S(h), Math.Max(1, S(r)), Pix.Hex(fill), outline == null ? null : Pix.Hex(outline), outline == null ? 0 : Math.Max(1, S(ow))), x, y);
    }
    /// <summary>깨끗한 X 표시 — 네모글씨 X 는 칸 가운데에 안 놓인다</summary>
    private void XMark(Graphics g, double cx, double cy, double r, string col, double wd = 2)
    {
        // Each endpoint is scaled separately so both diagonals stay symmetric about the scaled
        // centre.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(Pix.Hex(col), Math.Max(1, S(wd))) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(pen, S(cx - r), S(cy - r), S(cx + r), S(cy + r));
        g.DrawLine(pen, S(cx - r), S(cy + r), S(cx + r), S(cy - r));
    }

    /// <summary>클릭 영역 등록</summary>
    private Hot AddHot(Rectangle r, Action? click = null, Cursor? cur = null)
    {
        // Every hot uses the hand cursor unless one is given. It is appended to _hots, so it
        // overrides any earlier hot that covers the same point.
        var h = new Hot { R = r, Click = click, Cur = cur ?? Cursors.Hand };
        _hots.Add(h);
        return h;
    }
    /// <summary>
    /// Converts a design rectangle to pixels. Position and size are rounded independently.
    /// </summary>
    private Rectangle Rs(double x, double y, double w, double h) =>
        new(S(x), S(y), S(w), S(h));

    /// <summary>누르면 들어가는 판 버튼. repeat 면 누르고 있는 동안 되풀이한다</summary>
    private Btn Button(double x, double y, double w, double h, string label, Action cmd,
        UiArt.Plaque kind = UiArt.Plaque.Regular, double size = 10, bool repeat = false)
    {
        // The font size is scaled once here. The paint callback reads St on each paint, so a state
        // change only needs Invalidate.
        var b = new Btn { R = Rs(x, y, w, h), Label = label, Kind = kind, Fs = size * K };
        _live.Add(g =>
        {
            g.DrawImageUnscaled(UiArt.PlaqueText(b.R.Width, b.R.Height, b.Label, b.Fs, b.Kind, b.St, K), b.R.X, b.R.Y);
        });
        // The hit area is 5 units larger than the drawn plaque on each side.
        var hot = AddHot(Rectangle.Inflate(b.R, S(5), S(5)));
        hot.Enter = () => { b.St = 1; Invalidate(b.R); };
        // Leaving stops any repeat, so dragging off a held button halts it.
        hot.Leave = () => { b.St = 0; StopRepeat(); Invalidate(b.R); };
        if (repeat)
        {
            // 누르고 있는 동안 되풀이한다
            hot.Down = _ => { b.St = 2; Invalidate(b.R); cmd(); StartRepeat(cmd); };
            hot.Click = () => { StopRepeat(); b.St = 1; Invalidate(b.R); };
        }
        else
        {
            // A normal button only shows the pressed look on press. The command runs in Click,
            // which OnMouseUp fires only for a release inside the rectangle.
            hot.Down = _ => { b.St = 2; Invalidate(b.R); };
            hot.Click = () => { b.St = 1; Invalidate(b.R); cmd(); };
        }
        return b;
    }
    /// <summary>
    /// Holding for one second runs the command 12 times: once on press, at 350 ms, then every 60 ms
    /// up to 1000 ms.
    /// </summary>
    private void StartRepeat(Action cmd) { _repCmd = cmd; _rep.Interval = 350; _rep.Start(); }
    private void StopRepeat() { _rep.Stop(); _repCmd = null; }

    /// <summary>켜기/끄기 슬라이드 (잿빛 슬롯 + 금빛 손잡이)</summary>
    private void Toggle(double x, double y, string key, string label)
    {
        // The slot and knob bitmaps are built once per Render. The paint callback only chooses
        // between them from the current value.
        const double w = 48, h = 26;
        var W = S(w); var H = S(h);
        // 베어낸 슬롯은 파인 홈
        var off = UiArt.Carved(W, H, Math.Max(2, S(3)), UiArt.Face.Bottom, Color.FromArgb(52, 30, 12), Color.FromArgb(84, 50, 22), Color.FromArgb(150, 100, 46), 6, true, false, K);
        var on = UiArt.Carved(W, H, Math.Max(2, S(3)), UiArt.Face.Bottom, Color.FromArgb(255, 220, 120), Color.FromArgb(206, 144, 46), Color.FromArgb(176, 120, 44), 6, true, false, K);
        var knob = UiArt.Circle(S(20), Color.FromArgb(248, 232, 196), Color.FromArgb(60, 32, 12), S(2));
        int px = S(x), py = S(y);
        _live.Add(g =>
        {
            var v = (bool)V[key];
            g.DrawImageUnscaled(v ? on : off, px, py);
            // The knob sits at the right end (W − 23 units) when on and 3 units from the left when
            // off.
            g.DrawImageUnscaled(knob, px + (v ? W - S(23) : S(3)), py + S(3));
        });
        Tx(x + w + 12, y + 13, label, 10);
        // The hit area extends over the label text. An empty label adds no width.
        int lw = label == "" ? 0 : (int)(S(12) + UiArt.TextWidth(label, 10 * K, false) + 8);
        AddHot(Rectangle.Inflate(new Rectangle(px, py, W + lw, H), S(6), S(6)), () =>
        {
            // Flipping the bool and invalidating is enough, since the callback reads V on every
            // paint.
            V[key] = !(bool)V[key];
            Invalidate();
        });
    }

    /// <summary>
    /// The paint callback reads V[key] as an int, so the key must hold an int between lo and hi.
    /// </summary>
    private void Slider(double x, double y, double w, string key, int lo, int hi, string unit = "")
    {
        int X = S(x), Y = S(y), W = S(w), h = S(10), r12 = S(12), r24 = S(24), r7 = S(7);
        // 슬라이더 홈은 파인 홈, 그 위로 채운 막대와 손잡이가 지나간다
        Im(UiArt.Carved(W, h, Math.Max(2, S(2)), UiArt.Face.Bottom, Color.FromArgb(48, 26, 10), Color.FromArgb(88, 52, 22), Color.FromArgb(150, 100, 46), 3, true, false, K), x, y);
        var knob = UiArt.Circle(r24, Color.FromArgb(244, 200, 90), Color.FromArgb(60, 32, 12), S(2));
        _live.Add(g =>
        {
            var val = (int)V[key];
            // The value maps onto the track minus the knob diameter. For the range 36–110 on a 400
            // px track at K=1, the value 73 gives kx = 37/74 × 376 + 12 = 200.
            var kx = (int)(((double)val - lo) / (hi - lo) * (W - r24)) + r12;
            // The filled bar reaches the knob centre but is never narrower than its own height.
            g.DrawImageUnscaled(UiArt.BaramBox(Math.Max(h, kx), h, Color.FromArgb(255, 230, 140), Color.FromArgb(214, 156, 52), 3, K * 0.6), X, Y);
            g.DrawImageUnscaled(knob, X + kx - r12, Y - r7);
            TxG(g, x + w + 16, y + 5, $"{val}{unit}", 10, true, "#7e2410");
        });
        var hot = AddHot(new Rectangle(X - S(6), Y - S(10), W + S(12), h + S(20)), null, Cursors.Hand);
        Action<Point> drag = p =>
        {
            // The inverse of the mapping above. The pointer is clamped to the track so values stay
            // within lo..hi, then rounded.
            var kx = Math.Min(Math.Max(p.X - X - r12, 0), W - r24);
            var val = (int)Math.Round(lo + (double)kx / (W - r24) * (hi - lo));
            if (val != (int)V[key]) { V[key] = val; Invalidate(); }
        };
        // Down and Move share this handler, so a press jumps the knob and a drag follows the
        // pointer.
        hot.Down = drag;  // 누른 자리로 바로 이동
        hot.Move = drag;
    }

    /// <summary>글상자 (파인 홈 칸 + 테두리 없는 TextBox)</summary>
    private TextBox Entry(double x, double y, double w, string key,
        HorizontalAlignment align = HorizontalAlignment.Left, double h = 30)
    {
        // The carved field goes into the background bitmap. A borderless TextBox sits on it, 24
        // units narrower and centred.
        Field(x, y, w, h);
        var box = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Pix.Hex("#fdf5e2"),
            ForeColor = Pix.Hex("#4a2d17"),
            Font = new Font(Pix.Ui("bold").Item1, (float)Math.Round(10 * K)),
            TextAlign = align,
            Text = (string)V[key],
        };
        box.Width = S(w) - S(24);
        box.Location = new Point(S(x) + S(w) / 2 - box.Width / 2, S(y) + S(h) / 2 - box.PreferredHeight / 2);
        // 마력 칸은 바뀌면 계산 결과를 다시 그린다
        box.TextChanged += (_, _) =>
        { V[key] = box.Text; if (key is "mana" or "pmana") Invalidate(); };
        Controls.Add(box);
        // Tracked so the next Render can remove and dispose it. The box would otherwise survive on
        // top of a redrawn tab.
        _ctl.Add(box);
        return box;
    }
    /// <summary>
    /// Real child controls created by the current Render, as opposed to drawn content.
    /// </summary>
    private readonly List<Control> _ctl = new();

    /// <summary>글상자 바탕 그림</summary>
    private void Field(double x, double y, double w, double h = 30)
        => Im(UiArt.Carved(S(w), S(h), Math.Max(2, S(2)), UiArt.Face.Parchment, Color.FromArgb(250, 236, 204), Color.Empty, Color.FromArgb(150, 104, 50), 3, true, false, K), x, y);

    /// <summary>숫자 조절칸 (- 단추 · 글상자 · + 단추)</summary>
    private void Stepper(double x, double y, string key, int lo = 0, int hi = 9999)
    {
        // Step captures box, which is filled in after the minus button is built. It is null only
        // if a button fires before Entry returns.
        TextBox? box = null;
        Button(x, y + 2, 28, 28, "-", () => Step(-1), UiArt.Plaque.Regular, 13, true);
        box = Entry(x + 32, y, 58, key, HorizontalAlignment.Center);
        Button(x + 94, y + 2, 28, 28, "+", () => Step(+1), UiArt.Plaque.Regular, 12, true);
        // 값을 바꾸고 글상자에도 보인다
        void Step(int d)
        {
            // Parses the field like ManaVal: an int, else a truncated double, else 0.
            var nv = int.TryParse((string)V[key]!, out var c) ? c
                : double.TryParse((string)V[key]!, out var dv) ? (int)dv : 0;
            // Clamps to lo..hi and stores a string, since the field edits strings. For example,
            // "99999" plus 1 stays at 99999.
            V[key] = Math.Min(hi, Math.Max(lo, nv + d)).ToString();
            // Setting Text fires TextChanged, which writes the same value into V again and
            // repaints the mana fields.
            if (box != null) box.Text = (string)V[key]!;
        }
    }

    /// <summary>선택지 칸 (판 + 값 + ▼). 누르면 선택지가 뜬다</summary>
    private void Dropdown(double x, double y, double w, List<string> values, string current, Action<string> onPick)
    {
        // The popup opens on press, in Down. OnMouseDown closes any old popup before calling Down,
        // so the new one stays open.
        Field(x, y, w, 32);
        Tx(x + 16, y + 16, current, 10, true);
        int X = S(x), Y = S(y), W = S(w);
        G!.SmoothingMode = SmoothingMode.AntiAlias;
        using (var ar = new SolidBrush(Pix.Hex("#7e2410")))
            G.FillPolygon(ar, new[] { new Point(X + W - S(26), Y + S(12)), new Point(X + W - S(14), Y + S(12)), new Point(X + W - S(20), Y + S(20)) });
        AddHot(new Rectangle(X, Y, W, S(32))).Down = _ => OpenPopup(X, Y + S(34), W, values, current, onPick);
    }

    /// <summary>클릭 영역 (조금 넓혀 잡는다)</summary>
    private void Clickable(Rectangle r, Action cmd) => AddHot(Rectangle.Inflate(r, S(4), S(4)), cmd);

    /// <summary>창에 직접 그리는 문단. 줄 간격 = 글씨 크기 × 2</summary>
    private double Para(double x, double y, string s, double width, double size = 8, string fill = "#6b4a2a", double? lh = null)
    {
        // Greedy word wrap, breaking only at spaces. Widths are measured at three times the size
        // and divided by 3. A single word wider than the line still gets a line of its own. The
        // method returns the y just below the last line.
        var line = lh ?? size * 2;
        var lines = new List<string>();
        var cur = "";
        foreach (var word in s.Split(' '))
        {
            var test = cur != "" ? cur + " " + word : word;
            // Checking cur != "" guarantees the first word of each line is always placed, so the
            // loop cannot stall.
            if (cur != "" && UiArt.AdvLen(test, Math.Round(size * 1.35 * 3), "light") / 3.0 > width) { lines.Add(cur); cur = word; }
            else cur = test;
        }
        if (cur != "") lines.Add(cur);
        foreach (var ln in lines) { Tx(x, y, ln, size, false, fill); y += line; }
        return y;
    }

    // ── 화면 그리기 ──

    // 바탕 그림을 새로 그리고 클릭 영역·글상자를 다시 만든다
    private void Render()
    {
        // A full rebuild: popup and text boxes go, every hit list is cleared, then the tab draws
        // again. Any Btn or Hot kept from an earlier Render is dead afterwards.
        ClosePopup();
        // Removed and disposed before the new tab creates its own boxes, so no stale box keeps
        // focus or input.
        foreach (var c in _ctl) { Controls.Remove(c); c.Dispose(); }
        _ctl.Clear();
        _live.Clear(); _hots.Clear(); _kcells.Clear(); _ocells.Clear(); _trash = null;
        _hover = _pressed = null;
        _bg?.Dispose();
        // A fresh bitmap at the scaled design size. The old one is disposed just above.
        _bg = new(S(BW), S(BH));
        using (G = Graphics.FromImage(_bg))
        {
            G.SmoothingMode = SmoothingMode.AntiAlias;
            // 창 바탕: 옵션판 틀 한 장
            var frame = UiArt.OptFrame(S(BW), S(BH));
            // If the frame art is missing, a solid fill stands in.
            if (frame != null) Im(frame, 0, 0);
            else G.Clear(Color.FromArgb(222, 160, 70));

            // 오른쪽: 내용을 담는 오려낸 판
            Im(UiArt.Carved(S(BW - 226), S(BH - 134), Math.Max(5, S(9)), UiArt.Face.Parchment,
                Color.FromArgb(222, 176, 112), Color.Empty, Color.FromArgb(170, 120, 56), 4, false, true, K), 218, 70);

            Header();
            Nav();
            // Content origin inside the carved panel at (218, 70), with 16-unit margins.
            var x0 = 218 + 16; var y0 = 70 + 10; var w = BW - 218 - 16 - 16 - 6;
            switch (_tab)
            {
                case "skill": TabSkill(x0, y0, w); break;
                case "judge": TabJudge(x0, y0, w); break;
                case "game": TabGame(x0, y0, w); break;
                case "hunt": TabHunt(x0, y0, w); break;
                default: TabLook(x0, y0, w); break;
            }
            Footer();
        }
        // G is disposed by the using block. Nulling it makes any later helper call fail at once
        // instead of drawing into a disposed surface.
        G = null;
        // Without this, focus would land on a new text box and highlight it.
        ActiveControl = null; // 새로 만든 글상자에 포커스가 잡혀 파랗게 칠해지던 것을 막는다
        Invalidate();
    }

    /// <summary>
    /// Read once by the constructor. "order" is a special value that opens the look tab in edit
    /// mode.
    /// </summary>
    public static string StartTab = "skill";

    /// <summary>
    /// Each entry holds the key used by _tab and SetTab, a title and a subtitle for the left
    /// navigation.
    /// </summary>
    private static readonly (string, string, string)[] Tabs =
    {
        ("skill", "스킬과 단축키", "끌어서 키 바꾸기"),
        ("judge", "쿨타임 판정", "확인 방식 · 최근 기록"),
        ("game", "게임 연동", "게임 창 · 메시지 창 · 마력"),
        ("hunt", "사냥 효율", "기록 · 자동 시작 · 단축키"),
        ("look", "화면 · 모양", "크기 · 투명도 · 배치"),
    };

    private void Header()
    {
        // The icon is decoded from an embedded Base64 string and scaled to 50 units.
        using (var icon = CellArt.FromB64(CellArt.AppIconB64))
        using (var small = Pix.Resize(icon, S(50), S(50), false))
            Im(small, 64, 13);  // 왼쪽 위 아이콘
        Tx(118, 30, "봉황 쿨타임 설정", 15, true, CTitle);
        Tx(118, 51, $"v{Rules.Root["consts"]["APP_VERSION"]} · 바람의나라 봉황 서버 · 은빛여우 제작", size: 8, fill: CNav);

        // Lists the jobs known to Rules, plus two fixed names that are added when absent. Their
        // missing "ready" flag shows them as not ready.
        var cur = _cfg.Job;
        var names = Rules.Root["jobs"].AsObject().Select(kv => kv.Key).ToList();
        foreach (var extra in new[] { "도적", "주술사" })
            if (!names.Contains(extra)) names.Add(extra);
        var items = names.Select(nm =>
        {
            var ready = Rules.Root["jobs"][nm]?["ready"]?.GetValue<bool>() ?? false;
            var label = ready ? nm : nm + " 준비 중";
            // The tab width is at least 70 units, or 26 plus 13 per character. A six-character
            // label gets 26 + 78 = 104.
            return (nm, label, ready, width: Math.Max(70, 26 + label.Length * 13));
        }).ToList();
        var x = 336.0;
        // The total width of all job tabs with 4-unit gaps. The separator line spans it plus 6
        // units on each side.
        var total = items.Sum(i => i.width) + 4 * (items.Count - 1);
        using (var p = new Pen(Pix.Hex("#8a5a2a"))) G!.DrawLine(p, S(x - 6), S(54), S(x + total + 6), S(54));
        foreach (var (name, label, ready, width) in items)
        {
            bool active = name == cur;
            Tx(x + width / 2.0, 36, label, ready ? 12 : 9, active || ready, active ? CTitle : ready ? CNav : CFade, anchor: "center");
            if (active)
            {
                // The underline follows the bold label width. The 8-pixel padding that TxW adds is
                // removed again.
                var bw = TxW(label, 12, true) - 8 / K;
                using (var hb = new SolidBrush(Pix.Hex(CTitle)))
                    G!.FillRectangle(hb, S(x + width / 2.0 - bw / 2 - 2), S(50), S(bw + 4), Math.Max(2, S(3)));  // 밑줄
            }
            Clickable(Rs(x, 20, width, 34), () => SetJob(name));
            x += width + 4;
        }
        Tx(864, 36, "설정은 직업마다 따로 저장됩니다", 8, false, CNav);
        // The plaque is drawn with no text and the X is stroked by XMark, so it sits exactly
        // centred.
        Im(UiArt.WoodText(S(34), S(34), "", 8, 0, false, K), 1096, 19);  // 닫기 버튼 (나무 판 + X)
        XMark(G!, 1113, 36, 6, "#ffe682");
        Clickable(Rs(1096, 19, 34, 34), Close);
    }

    /// <summary>
    /// Tab plaques are stacked 60 units apart. The selected one gets the scroll art, or a carved
    /// box if the art is missing.
    /// </summary>
    private void Nav()
    {
        var y = 70.0 + 10;
        foreach (var (k, nm, sub) in Tabs)
        {
            bool sel = k == _tab;
            if (sel)
            {
                var scroll = UiArt.Scroll(S(204), S(34));
                if (scroll != null) Im(scroll, 6, y + 1);
                else Im(UiArt.Carved(S(194), S(54), Math.Max(3, S(4)), UiArt.Face.Parchment,
                    Color.FromArgb(240, 212, 160), Color.Empty, Color.FromArgb(196, 146, 64), 3, false, false, K), 10, y);
            }
            Tx(40, y + 18, nm, 11, true, sel ? CTitle : CNav);
            Tx(40, y + 43, sub, 8, fill: sel ? CNav : CNavSub);
            Clickable(Rs(12, y, 186, 54), () => SetTab(k));
            y += 60;
        }
        // The connection panel at the bottom left. Its three rows line up with the three entries
        // of LampStates.
        var ly = 560.0;
        Box(10, ly, 194, 146, "#f3e0b0", "#b8884a", 3, 8);
        Tx(26, ly + 20, "연결 상태", 9, true, "#6b4a2a");
        var exe = _cfg.GameExe.FirstOrDefault() ?? "msw.exe";
        // The third row's label depends on HasMana. For jobs without it the lamp stays amber,
        // since LampStates returns null.
        var rows = new[] { $"게임 창 ({exe})", "메시지 창 영역", HasMana ? "마력 영역 (선택)" : "마력 영역 (도사만)" };
        _lamps.Clear();
        for (int i = 0; i < rows.Length; i++)
        {
            var ty = ly + 50 + i * 30;
            // Each lamp rectangle is stored with its index into the LampStates array so DrawLamps
            // can look up its state.
            _lamps.Add((new Rectangle(S(28), S(ty - 6), S(12), S(12)), i));
            Tx(50, ty, rows[i], 8, fill: "#3a1f0c");
        }
        _live.Add(DrawLamps);
    }
    private readonly List<(Rectangle, int)> _lamps = new();

    private bool?[] LampStates()
    {
        // Process lookup is throttled to once every 2 seconds because DrawLamps runs on every
        // paint.
        var now = Environment.TickCount64 / 1000.0;
        if (now - _exeT > 2)
        {
            _exeT = now;
            try
            {
                var mine = _cfg.GameExe.Select(x => Path.GetFileNameWithoutExtension(x)).ToList();
                // GetProcessesByName takes names without an extension, so each configured exe is
                // stripped first. Any error leaves the state unknown (null).
                _exeOk = mine.Any(n => System.Diagnostics.Process.GetProcessesByName(n).Length != 0);
            }
            catch { _exeOk = null; }
        }
        var mana = LastMana();
        // 마력 영역: 최근 3초 안에 읽혔으면 켬, 영역은 있는데 안 읽히면 모름, 영역이 없으면 끔
        bool manaLit = mana != null && _bar.Eng.Now() - mana.Value.Item1 < 3.0;
        // Null means amber: no mana formula, or a region set but not reading. False means red: the
        // formula is used but no region is set.
        bool? manaOk = !HasMana ? null : manaLit ? true : _cfg.Raw["mana_region"] is JsonArray ? null : false;
        return new bool?[] { _exeOk, _cfg.Region != null, manaOk };
    }
    private double _exeT;
    private bool? _exeOk;

    /// <summary>
    /// The history list is read under the engine's lock. The newest sample, as time and value, is
    /// taken from its end.
    /// </summary>
    private (double, long)? LastMana()
    {
        lock (_bar.Eng.ManaLock) return _bar.Eng.ManaHist.Count > 0 ? _bar.Eng.ManaHist[^1] : null;
    }

    /// <summary>
    /// True is green, false is red, and null is drawn as an outline only.
    /// </summary>
    private void DrawLamps(Graphics g)
    {
        bool?[] s = LampStates();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        foreach (var (r, i) in _lamps)
        {
            var st = s[i];
            var (fill, edge) = st == true ? ("#2e9a4a", "#1d6a30") : st == false ? ("#c0392b", "#7a1a10") : (null, "#a8741e");
            if (fill != null) using (var b = new SolidBrush(Pix.Hex(fill))) g.FillEllipse(b, r);
            using var p = new Pen(Pix.Hex(edge), Math.Max(1, S(2)));
            g.DrawEllipse(p, r);
        }
    }

    /// <summary>
    /// The change text is a paint callback, so Changes runs on every paint. That happens at least
    /// every 400 ms.
    /// </summary>
    private void Footer()
    {
        _live.Add(g =>
        {
            // A job note takes the whole footer line. While it is shown, the change count is
            // hidden.
            if (_jnote != "") { TxG(g, 66, 746, _jnote, 10, true, "#9a2410"); return; }
            int n = Changes();
            var mark = n > 0 ? $"바뀐 설정 {n}개" : "바뀐 설정 없음";
            TxG(g, 66, 746, mark, 10, true, n > 0 ? "#9a2410" : CTitle);
            // The hint starts where the bold count text ends, with TxW's padding removed.
            TxG(g, 66 + TxW(mark, 10, true) - 8 / K, 746, " · 적용 전까지는 저장되지 않습니다 (닫으면 되돌아감)", 10, false, CNav);
        });
        Button(964, 727, 170, 36, "적용하고 닫기", () => Apply(true), UiArt.Plaque.Accent, 11);
        Button(834, 727, 120, 36, "적용", () => Apply(false), UiArt.Plaque.Standard, 10);
        Button(684, 727, 140, 36, "되돌리기", Revert, UiArt.Plaque.Standard, 10);
    }

    /// <summary>
    /// Public entry point for the bar. It goes through SetTab, so it does nothing if that tab is
    /// already shown.
    /// </summary>
    public void ShowTab(string k) => SetTab(k);

    /// <summary>
    /// Only the hunt tab shows the log, so other tabs are not rebuilt.
    /// </summary>
    public void HuntLogChanged()
    {
        if (_tab == "hunt") Render();
    }

    /// <summary>
    /// Writing both V and the snapshot means the answer is not counted as a pending change. Apply
    /// then also skips rewriting telemetry and tele_asked.
    /// </summary>
    public void TeleAnswered(bool yes)
    {
        V["tele"] = yes;
        _origV["tele"] = yes;
        Invalidate();
    }

    /// <summary>
    /// Same as TeleAnswered, for the snap_send setting.
    /// </summary>
    public void SnapAnswered(bool yes)
    {
        V["snap"] = yes;
        _origV["snap"] = yes;
        Invalidate();
    }

    /// <summary>
    /// Re-selecting the current tab is ignored. Switching cancels any pending key capture, since
    /// the hotkey cells vanish with the old tab.
    /// </summary>
    private void SetTab(string k)
    {
        if (k == _tab) return;
        _bar.KeyCapture = null;
        _capIdx = -1; _hcap = false;
        _tab = k;
        Render();
    }

    // ── 탭 ──

    private void TabSkill(double x0, double y0, double w)
    {
        // Builds the drawn keyboard from key entries given in key units, the skill list below it,
        // and the add and import buttons.
        Tx(x0, y0 + 10, "스킬과 단축키", 14, true, "#5a1c0a");
        Tx(x0, y0 + 34, "스킬을 끌어 다른 키에 놓으면 단축키가 바뀝니다 (있던 스킬과 자리 바꿈). 아래 목록에서 끌어 와도 됩니다.", 8, fill: "#6b4a2a");
        Button(x0 + w - 250 - 10 - 140, y0 - 2, 140, 34, "+ 스킬 추가", Add, UiArt.Plaque.Regular, 9);
        Button(x0 + w - 250, y0 - 2, 250, 34, "게임 화면에서 단축키 불러오기", ImportHotkeys, UiArt.Plaque.Regular, 9);

        var byKey = new Dictionary<string, int>();
        // The first skill on each hotkey owns the key cell. A later skill sharing that key is
        // shown only in the list.
        for (int i = 0; i < Sk.Count; i++) if (Hk(Sk[i]) != "" && !byKey.ContainsKey(Hk(Sk[i]))) byKey[Hk(Sk[i])] = i;

        var main = new List<(string Key, string Label, double Rx, int Row, double W, double H, bool Cell)>();
        // Function keys leave half a key of gap after every four. F5 sits at 4.5 and F9 at 9.0.
        for (int i = 0; i < 12; i++) main.Add(($"f{i + 1}", $"F{i + 1}", i + i / 4 * 0.5, 0, 1, 1, true));
        var rows = "`1234567890-=";
        for (int i = 0; i < rows.Length; i++) main.Add((rows[i].ToString(), rows[i].ToString(), i, 1, 1, 1, true));
        // A null key marks a label-only cap such as Back or Tab, drawn greyed and never a drop
        // target.
        main.Add((null!, "Back", 13, 1, 2, 1, false));
        main.Add((null!, "Tab", 0, 2, 1.5, 1, false));
        var q = "QWERTYUIOP[]"; for (int i = 0; i < q.Length; i++) main.Add((q[i].ToString(), q[i].ToString(), 1.5 + i, 2, 1, 1, true));
        main.Add(("\\", "\\", 13.5, 2, 1.5, 1, true));
        main.Add((null!, "Caps", 0, 3, 1.75, 1, false));
        var aa = "ASDFGHJKL;'"; for (int i = 0; i < aa.Length; i++) main.Add((aa[i].ToString(), aa[i].ToString(), 1.75 + i, 3, 1, 1, true));
        main.Add((null!, "Enter", 12.75, 3, 2.25, 1, false));
        main.Add((null!, "Shift", 0, 4, 2.25, 1, false));
        var zz = "ZXCVBNM,./"; for (int i = 0; i < zz.Length; i++) main.Add((zz[i].ToString(), zz[i].ToString(), 2.25 + i, 4, 1, 1, true));
        main.Add((null!, "Shift", 12.25, 4, 2.75, 1, false));
        main.Add((null!, "Ctrl", 0, 5, 1.5, 1, false));
        main.Add((null!, "Alt", 1.5, 5, 1.5, 1, false));
        main.Add(("Space", "Space", 3, 5, 6, 1, true));

        bool showNav = true;
        // 편집 키 (Ins · Home · PgUp / Del · End · PgDn)
        var nav = new List<(string Key, string Label, double Rx, int Row, double W, double H, bool Cell)>();
        // The editing cluster sits in rows 1–2, three columns wide.
        foreach (var (nm, r2, c2) in new[] { ("Ins", 0, 0), ("Home", 0, 1), ("PgUp", 0, 2), ("Del", 1, 0), ("End", 1, 1), ("PgDn", 1, 2) })
            nav.Add((nm, nm, c2, r2 + 1, 1, 1, true));

        var np = new List<(string Key, string Label, double Rx, int Row, double W, double H, bool Cell)>
        {
            (null!, "Num", 0, 1, 1, 1, false),
            ("Num/", "/", 1, 1, 1, 1, true),
            ("Num*", "*", 2, 1, 1, 1, true),
            ("Num-", "-", 3, 1, 1, 1, true),
            ("Num+", "+", 3, 2, 1, 2, true),
            (null!, "Enter", 3, 4, 1, 2, false),
            ("Num0", "0", 0, 5, 2, 1, true),
            ("Num.", ".", 2, 5, 1, 1, true),
        };
        // The label drops the "Num" prefix, so "Num7" shows as "7".
        foreach (var (nk, r, c) in new[] { ("Num7", 1, 0), ("Num8", 1, 1), ("Num9", 1, 2), ("Num4", 2, 0), ("Num5", 2, 1), ("Num6", 2, 2), ("Num1", 3, 0), ("Num2", 3, 1), ("Num3", 3, 2) })
            np.Add((nk, nk[3..], c, r + 1, 1, 1, true));

        // 자판에 없는 키에 놓인 스킬 (조합 키 등)
        HashSet<string> placed = main.Concat(nav).Concat(np)
            .Where(e => e.Key != null).Select(e => e.Key).ToHashSet();
        var others = byKey.Keys.Where(k => !placed.Contains(k)).ToList();

        var gap = 4.0; var cell = 14.0;
        // 19 main columns plus 3 for the editing cluster. The pitch splits the width left after
        // margins and cluster gaps.
        int cols = 19 + (showNav ? 3 : 0);
        var pitch = (w - 28 - cell * (showNav ? 2 : 1)) / cols;
        var cell_h = 38.0;
        var step = cell_h + gap;
        // Six keyboard rows, plus one when any skill sits on a key not drawn. The board height
        // follows from that: 6×42 − 4 + 24 = 272 units without the extra row.
        var krows = 6 + (others.Count > 0 ? 1 : 0);  // 줄 수에 맞춰 상자 높이를 정한다
        var ky0 = y0 + 52;
        var ph = krows * step - gap + 24;
        Box(x0, ky0, w, ph, "#2a1208", "#a8741e", 2, 10);
        // The editing cluster starts 15 pitches right of the main block, with one extra cell gap.
        // The numpad follows three pitches and a gap later.
        var x = new Dictionary<string, double> { ["main"] = x0 + 14, ["nav"] = x0 + 14 + 15 * pitch + cell };
        x["np"] = x["nav"] + (showNav ? 3 * pitch + cell : 0);

        var groups = new[] { ("main", main), ("np", np) }.ToList();
        if (showNav) groups.Add(("nav", nav));
        foreach (var (gk, entries) in groups)
            foreach (var e in entries)
            {
                // Rows step by cell height plus gap. Widths and heights in keys are multiplied
                // out, minus one gap, so adjacent caps never touch.
                var cx = x[gk] + e.Rx * pitch;
                var cy = ky0 + 12 + e.Row * step;
                var cw = e.W * pitch - gap;
                var ch = e.H * step - gap;
                if (e.Cell)
                {
                    int? i = byKey.TryGetValue(e.Key!, out var v) ? v : null;
                    KeyCell(cx, cy, cw, ch, e.Key!, i, e.Label);
                }
                else
                {
                    Box(cx, cy, cw, ch, "#3a2214", "#5a4028", 1, 6);
                    Tx(cx + cw / 2, cy + ch / 2, e.Label, 8, true, "#7a6040", anchor: "center");
                }
            }

        // 키 해제 칸: 스킬을 여기 놓으면 단축키를 지운다
        var ty = ky0 + 12 + 5 * step;
        var tx = x["main"] + 9.2 * pitch;
        var tw = 5.8 * pitch - gap;
        var tr = Rs(tx, ty, tw, cell_h);
        _trash = tr;
        // Drawn live so the fill and brighter border appear while a drag hovers over it.
        _live.Add(g =>
        {
            bool hot = _drag?.Target == "trash";
            if (hot) using (var wb = new SolidBrush(Pix.Hex("#5a1408"))) g.FillRectangle(wb, tr);
            using var pen = new Pen(Pix.Hex(hot ? "#ff8a70" : "#a04020"), Math.Max(1, S(1))) { DashPattern = new float[] { 4, 3 } };
            g.DrawRectangle(pen, tr);
            TxG(g, tx + tw / 2, ty + cell_h / 2, "여기 놓으면 키 해제", 9, true, "#e8a080", anchor: "center");
        });

        // 자판에 없는 키에 놓인 스킬 (조합 · 기타 키)
        if (others.Count > 0)
        {
            // Extra keys are laid 1.9 pitches apart after a 2.2-pitch label area. Very many could
            // run past the board's right edge.
            var oy = ky0 + 12 + 6 * step;
            Tx(x["main"], oy + cell_h / 2, "조합 · 기타 키", 8, true, "#c9a063");
            var ow = 1.9 * pitch;
            for (int ki = 0; ki < others.Count; ki++)
                KeyCell(x["main"] + 2.2 * pitch + ki * ow, oy, ow - gap, cell_h, others[ki], byKey[others[ki]], others[ki]);
        }

        // 스킬 구성 목록
        var lt = ky0 + ph + 14;
        // The list fills the space from below the board down to 712 units.
        var lh = 712.0 - lt;
        int n = Sk.Count;
        int cols2 = 2;                         // 기본 2열
        // Two columns unless they would overflow, then three. For example, 20 skills in 300 units:
        // 10 rows × 34 = 340 > 300, so three columns of 7 rows.
        if (n > 0 && (n + 1) / 2 * 34 > lh) cols2 = 3;   // 창 안에 다 들어가지 않으면 3열로 늘린다 (칸 높이는 줄어든다)
        int rowsCol = Math.Max(1, (n + cols2 - 1) / cols2);
        // Row height is the space divided by rows, kept between 26 and 44. In the example,
        // floor(300/7) gives 42.
        var ch2 = Math.Max(26.0, Math.Min(44.0, Math.Floor(lh / rowsCol)));
        var w2 = (w - (cols2 - 1) * 12) / cols2;
        var known = Db().Select(N).ToHashSet();
        for (int i = 0; i < n; i++)
            SkillRow(x0 + (i / rowsCol) * (w2 + 12), lt + (i % rowsCol) * ch2, w2, ch2 - 5, i, known.Contains(N(Sk[i])));
    }

    /// <summary>자판 한 칸. 스킬이 놓여 있으면 끌 수 있다</summary>
    private void KeyCell(double x, double y, double w, double h, string key, int? i, string label)
    {
        // An empty cell draws a bare keycap. An occupied one shows the skill and a buff mark when
        // its name is a job buff.
        var sk = i != null ? Look(Sk[i.Value]) : null;
        Im(UiArt.KeyImg(label, sk, S(w), S(h), K, sk != null && BuffNames.Contains(sk.N)), x, y);
        var cell_rect = Rs(x, y, w, h);
        _kcells[key] = cell_rect;
        if (i != null)
        {
            int idx = i.Value;
            // Pressing an occupied cell starts a pending drag without Click, so a press and
            // release in place does nothing.
            AddHot(cell_rect, null, Cursors.SizeAll).Down = p => _drag = new Drag { I = idx, Start = p, At = p };
        }
    }

    /// <summary>스킬 구성 줄 한 장 — 아이콘 · 이름 · 쿨타임 · 단축키 · 지우기</summary>
    private void SkillRow(double x, double y, double w, double h, int i, bool known)
    {
        // Draws one row of the skill list. Its hit areas start a drag, open the skill choice
        // popup, edit the cooldown, capture a hotkey and delete the row.
        var o = Sk[i];
        var lk = Look(o);
        // The cooldown tier colour tints the icon and the cooldown text.
        var tc = CellArt.TierColor(lk.Cd);
        var tcHex = $"#{tc.R:x2}{tc.G:x2}{tc.B:x2}";

        // 스킬 줄: 양피지 판 + 왼쪽 손잡이 점
        Box(x, y, w, h, "#fbf1d6", "#c9a063", r: 8);
        double cy = y + h / 2;
        // The icon edge is the row height minus 8, kept between 18 and 30 units.
        var ln = (int)Math.Max(18, Math.Min(30, h - 8));
        using (var br = new SolidBrush(Pix.Hex("#b8884a")))
            foreach (var xx in new[] { x + 9, x + 15 })
                foreach (var yy in new[] { cy - 6, cy, cy + 6 })
                    G!.FillEllipse(br, (float)S(xx - 1.6), (float)S(yy - 1.6), S(xx + 1.6) - S(xx - 1.6), S(yy + 1.6) - S(yy - 1.6));
        var ic = UiArt.SkillIcon(lk, S(ln), tc);
        ImPx(ic, S(x + 24), S(cy) - ic.Height / 2);
        // The name column gets what remains after the right-hand block (cooldown 64, hotkey 62,
        // delete 36, two 6-unit gaps) and the icon.
        double nw = x + w - 36 - 62 - 6 - 64 - 6 - (x + 30 + ln);  // 이름 칸 폭 (쿨타임 칸 64 · 단축키 62 · 지우기 36 을 뺀 나머지)
        double fs = w > 330 ? 10 : 9;
        double tw = TxW(lk.N, fs, true);
        // The font shrinks one step at a time to no smaller than 7. Names that still do not fit
        // overflow.
        while (tw > nw && fs > 7) { fs -= 1; tw = TxW(lk.N, fs, true); }
        Tx(x + 30 + ln, cy, lk.N, fs, true, "#3a1f0c");
        // The buff badge is drawn only when 40 units remain after the name.
        if (BuffNames.Contains(lk.N) && tw + 40 <= nw)
        {
            var bx = x + 30 + ln + tw + 2;
            Box(bx, cy - 9, 34, 18, "#d8e6ff", r: 4);
            Tx(bx + 17, cy, "버프", 7, true, "#1c4e9a", anchor: "center");
        }

        // 이름 칸을 누르면 다른 스킬로 바꾸는 선택지가 뜬다 (끌면 키를 옮긴다)
        int X = S(x + 30 + ln); int Y = S(y + h);
        // Names used by other rows are excluded from the choices, so picking one can never
        // duplicate a skill.
        var others = Sk.Where(q => q != o).Select(N).ToHashSet();
        // 목록에 없는 이름이면 지금 이름을 맨 위에 둔다
        var vals = (known ? Enumerable.Empty<string>() :
            new[] { lk.N })
            .Concat(Db().Select(N).Where(nm => !others.Contains(nm)));
        var choices = vals.Append(Custom).ToList();
        // The hit area stops 176 units short of the right edge, leaving the cooldown, hotkey and
        // delete controls their own hots.
        var keyHot = AddHot(Rs(x, y, w - 176, h));
        int idx = i;
        // A press with no movement opens the choice popup through Drag.Click. Moving turns it into
        // a drag to a key cell.
        keyHot.Down = p => _drag = new Drag
        {
            I = idx, Start = p, At = p,
            Click = () => OpenPopup(X, Y + S(2), S(220), choices, lk.N, v => Chosen(idx, v)),
        };

        // ── 오른쪽 묶음: 쿨타임 · 단축키 · 지우기 ──
        double br0 = x + w;
        var buff = Job["buff"][lk.N];
        // The text is the cooldown in seconds. With no cooldown a buff shows its duration, and
        // anything else shows none.
        var cdText = lk.Cd > 0 ? $"{lk.Cd:0.##}초" : buff != null ? $"버프 {(int)Settings.Num(buff["dur"])}초" : "없음";
        double cdw = 64;
        Box(br0 - 36 - 62 - 6 - cdw, cy - 11, cdw, 22, "#3a1f0c", r: 11);
        Tx(br0 - 36 - 62 - 6 - cdw / 2, cy, cdText, 8, true, lk.Cd > 0 ? tcHex : "#e8dcc0", anchor: "center");
        // Only skills missing from the job list can have a typed cooldown. Apply overwrites listed
        // skills with the list value anyway.
        if (!known) Clickable(Rs(br0 - 36 - 62 - 6 - cdw, cy - 11, cdw, 22), () => EditCd(idx));  // 목록에 없는 스킬만 쿨타임을 직접 적는다
        // The label is a function read on each paint, so the prompt and the new key show without a
        // Render.
        Keycap(br0 - 36 - 62, cy - 14, 62, 28, () => _capIdx == idx ? "키를 누르세요…" : Hk(Sk[idx]) != "" ? Hk(Sk[idx]) : "—", () => Cap(idx));
        XMark(G!, br0 - 19, cy, 4.5, "#a04020");
        // Removing a row shifts every later index, so Render must rebuild all handlers that
        // captured indices, and a pending key capture is cancelled.
        Clickable(Rs(br0 - 32, cy - 13, 26, 26), () => { _bar.KeyCapture = null; _capIdx = -1; Sk.RemoveAt(idx); Render(); });
    }

    /// <summary>단축키 칸 (나무 색 밑판 + 흰 종이)</summary>
    private void Keycap(double x, double y, double w, double h, Func<string> label, Action cmd)
    {
        // A darker base box with a paper box 3 units shorter on top, leaving a visible lip at the
        // bottom.
        Box(x, y, w, h, "#6b4a2a", r: 6);
        Box(x, y, w, h - 3, "#fff8e6", "#6b4a2a", r: 6);
        // Labels over four characters use the smaller font. The prompt ends with an ellipsis and
        // gets the accent colour.
        _live.Add(g => { var s = label(); TxG(g, x + w / 2, y + (h - 3) / 2, s, s.Length > 4 ? 8 : 10, true, s.EndsWith("…") ? "#8e3516" : "#3a1f0c", anchor: "center"); });
        Clickable(Rs(x, y, w, h), cmd);
    }
    /// <summary>
    /// Hands key capture to the bar. The next key name it reports is stored on that row, and "esc"
    /// clears the hotkey instead.
    /// </summary>
    private void Cap(int i)
    {
        _capIdx = i;
        Invalidate();
        _bar.KeyCapture = n =>
        {
            _capIdx = -1;
            Sk[i]["hk"] = n == "esc" ? "" : n;
            Invalidate();
        };
    }

    /// <summary>숫자 하나를 묻는 작은 창</summary>
    private int? AskNumber(string title, string msg, int init, int lo, int hi)
    {
        using var f = new Form
        {
            Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
            StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(280, 110)
        };
        var lb = new Label { Text = msg, Location = new Point(12, 12), AutoSize = true };
        var nm = new NumericUpDown { Minimum = lo, Maximum = hi, Value = Math.Clamp(init, lo, hi), Location = new Point(12, 44), Width = 120 };
        var ok = new Button { Text = "확인", DialogResult = DialogResult.OK, Location = new Point(180, 72) };
        f.Controls.AddRange(new Control[] { lb, nm, ok });
        f.AcceptButton = ok;
        return f.ShowDialog(this) == DialogResult.OK ? (int)nm.Value : null;
    }

    /// <summary>
    /// Modal text prompt. Only OK returns the text; any other close returns null.
    /// </summary>
    private string? AskText(string title, string msg)
    {
        using var f = new Form
        {
            Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
            StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(300, 110)
        };
        var lb = new Label { Text = msg, Location = new Point(12, 12), AutoSize = true };
        var tb = new TextBox { Location = new Point(12, 40), Width = 270 };
        var ok = new Button { Text = "확인", DialogResult = DialogResult.OK, Location = new Point(200, 72) };
        f.Controls.AddRange(new Control[] { lb, tb, ok });
        f.AcceptButton = ok;
        return f.ShowDialog(this) == DialogResult.OK ? tb.Text : null;
    }

    /// <summary>
    /// The prompt starts from the current cooldown truncated to a whole second.
    /// </summary>
    private void EditCd(int i)
    {
        var v = AskNumber("쿨타임", N(Sk[i]) + " 쿨타임(초)", (int)Settings.Num(Sk[i]["cd"]), 0, 9999);
        if (v is { } v2) { Sk[i]["cd"] = v2; Render(); }
    }

    /// <summary>
    /// Renames a row from the popup. A custom name keeps the row's cooldown and colour, while a
    /// listed name copies the glyph, colour and cooldown. The hotkey is kept either way.
    /// </summary>
    private void Chosen(int i, string v)
    {
        var cur = Sk[i];
        if (v == Custom)
        {
            // The glyph becomes the first character of the typed name. The image is cleared so the
            // drawing falls back to glyph and colour.
            var nm = AskText("스킬 이름", "스킬 이름을 입력하세요")?.Trim();
            if (string.IsNullOrEmpty(nm)) return;
            cur["n"] = nm; cur["g"] = nm[..1]; cur["img"] = "";
        }
        else
        {
            // Picking the row's own name is allowed. Any other name already in use is refused with
            // a message.
            if (v != N(cur) && Sk.Any(o => o != cur && N(o) == v))
            { MessageBox.Show(this, $"'{v}' 은(는) 이미 목록에 있습니다.", "스킬 바꾸기"); return; }
            var db = Db().FirstOrDefault(d => N(d) == v);
            if (db != null)
            { cur["n"] = v; cur["g"] = db["g"]?.DeepClone(); cur["c"] = db["c"]?.DeepClone(); cur["cd"] = db["cd"]?.DeepClone(); cur["img"] = ""; }
        }
        Render();
    }

    /// <summary>
    /// The popup lists job skills not yet in use plus the custom entry. New rows get no hotkey, so
    /// they appear in the list but not on the keyboard.
    /// </summary>
    private void Add()
    {
        var used = Sk.Select(N).ToHashSet();
        var vals = Db().Select(N).Where(n => !used.Contains(n)).Append(Custom).ToList();
        // 「+ 스킬 추가」 단추 바로 아래에 펼친다
        double px = 778, py = 112;
        OpenPopup(S(px), S(py + 2), S(260), vals, null, v =>
        {
            if (v == Custom)
            {
                var nm = AskText("스킬 이름", "스킬 이름을 입력하세요")?.Trim() ?? "";
                if (nm == "") return;
                if (Sk.Any(o => N(o) == nm)) { MessageBox.Show(this, $"'{nm}' 은(는) 이미 목록에 있습니다.", "스킬 추가"); return; }
                // A custom skill starts with cooldown 0, a fixed brown-grey colour and its first
                // character as glyph.
                Sk.Add(new JsonObject { ["n"] = nm, ["cd"] = 0, ["hk"] = "", ["g"] = nm[..1], ["c"] = new JsonArray(90, 70, 50), ["img"] = "" });
            }
            else
            {
                var db = Db().FirstOrDefault(d => N(d) == v);
                // Ignored if the name vanished from the list or was added since the popup opened.
                if (db == null || Sk.Any(o => N(o) == v)) return;
                Sk.Add(new JsonObject { ["n"] = v, ["cd"] = db["cd"]?.DeepClone(), ["hk"] = "", ["g"] = db["g"]?.DeepClone(), ["c"] = db["c"]?.DeepClone(), ["img"] = "" });
            }
            Render();
        });
    }

    /// <summary>게임 화면의 단축키 창을 잡아 이름과 단축키를 읽어 온다</summary>
    private void ImportHotkeys()
    {
        // The bar runs the region picker and calls back with the captured image.
        ClosePopup();
        _bar.PickHotkeys(this, img => ImportFrom(img));
    }

    /// <summary>읽은 화면을 바탕으로 가져온다. confirm 은 적용 확인 물음 (시험은 바로 넘긴다)</summary>
    private void ImportFrom(RgbImage img, Func<string, bool>? confirm = null)
    {
        // 기억해 둔 키 모양 · 이름 모양
        var kg = _cfg.Raw["key_glyphs"] as JsonObject;
        var ng = _cfg.Raw["name_glyphs"] as JsonObject;
        var names = Db().Select(N).ToList();

        // Every import screen is saved first, even if reading fails later.
        _bar.SaveSnap(img, "단축키창");

        HotkeyReader.Result res;
        Cursor = Cursors.WaitCursor;
        try
        {
            // The first read uses only stored glyph shapes. It is replaced below when character
            // recognition returns words.
            res = HotkeyReader.Read(img, names, null, kg, ng);
            // 글자 인식을 쓸 수 있으면 그 결과를 더해 다시 읽고, 키를 못 읽은 줄은 키만 모아 한 번 더 읽는다
            var words = HotkeyReader.OcrWords(img);
            if (words != null && words.Count > 0)
            {
                res = HotkeyReader.Read(img, names, words, kg, ng);
                // Rows whose key could not be read but whose key image was cut out. Only these are
                // sent to the strip pass.
                var un = Enumerable.Range(0, res.Rows.Count).Where(i => res.Rows[i].Key == "?" && res.Rows[i].Glyph != null).ToList();
                if (un.Count > 0)
                {
                    // One recognised text per glyph, in the same order as un, so txt[k] belongs to
                    // row un[k].
                    var txt = HotkeyReader.OcrStrip(un.Select(i => res.Rows[i].Glyph!).ToList());
                    for (int k = 0; k < un.Count; k++)
                    {
                        var kk = HotkeyReader.ParseKey(txt[k]);
                        var old = res.Rows[un[k]];
                        _bar.Log($"  키만 모아 글자 인식: {old.Name} → '{txt[k]}' → {kk ?? "?"}");
                        // Only rows whose text parses as a key are replaced. The record copy marks
                        // them as read by recognition.
                        if (kk != null) res.Rows[un[k]] = old with { Key = kk, How = "글자 인식" };
                    }
                }
                // 글자 인식으로 찾은 이름 모양은 기억해 둔다
                if (res.Learned.Count > 0)
                {
                    // The name glyph store is created on first use. A name is stored only if it is
                    // neither built in nor already remembered.
                    var gl = _cfg.Raw["name_glyphs"] as JsonObject ?? (JsonObject)(_cfg.Raw["name_glyphs"] = new JsonObject());
                    foreach (var (nm, gray) in res.Learned)
                        if (!HotkeyReader.NameGlyphs.Any(x => x.Item1 == nm) && !gl.ContainsKey(nm))
                        { gl[nm] = gray.ToPngBase64(); _bar.Log($"단축키 불러오기: {nm} 이름 모양을 기억함"); }
                }
            }
            else if (words == null) _bar.Log("단축키 불러오기: 글자 인식 사용 못 함 - Windows 한국어 글자 인식(OCR)이 없습니다");
            else _bar.Log("단축키 불러오기: 글자 인식으로 찾은 글자가 없음 (게임 글꼴 모양으로만 읽음)");
        }
        finally { Cursor = Cursors.Default; }
        var rows = res.Rows;
        _bar.Log("단축키 불러오기 → [" + string.Join(", ", rows.Select(r => $"({r.Name}, {r.Key}, {r.How})")) + "]");
        try
        {
            var hows = new Dictionary<string, object?>();
            // Counts rows per read method. For example, three glyph rows and one recognition row
            // give {glyph: 3, recognition: 1} under their How labels.
            foreach (var r in rows) hows[r.How] = (int?)(hows.GetValueOrDefault(r.How) ?? 0) + 1;
            // Wrapped so a failing usage report never stops the import.
            Telemetry.Event("import", new Dictionary<string, object?>
            {
                ["found"] = rows.Count,
                ["unread"] = rows.Count(r => r.Key == "?"),
                ["unread_names"] = rows.Where(r => r.Key == "?").Select(r => r.Name).Take(20).ToList(),
                ["how"] = hows,
                ["unknown"] = res.Unknown.Take(20).ToList(),
            });
        }
        catch { }

        foreach (var d in res.Debug) _bar.Log("  " + d);
        // 읽지 못한 줄이 있으면 그 화면을 남겨 둔다
        if (rows.Any(r => r.Key == "?")) _bar.SaveSnap(img, "단축키창_못읽음");

        // An empty key means the game shows no key for that skill, and "?" means it could not be
        // read. Only rows with a real key are applied.
        var found = rows.Where(r => r.Key != "" && r.Key != "?").ToList();
        var unreadNames = rows.Where(r => r.Key == "?").Select(r => r.Name).ToList();
        if (found.Count == 0 && unreadNames.Count == 0)
        {
            MessageBox.Show(this, "단축키를 하나도 찾지 못했습니다.\n'마법 이름'과 '주 키'가 함께 보이도록 단축키 창을 드래그해 주세요.", "단축키 불러오기", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // 읽은 결과를 보여 주고 적용할지 묻는다
        var lines = string.Join("\n", found.Select(r => $"  {r.Name}  →  {r.Key}{(r.How == "글자 인식" ? "  (글자 인식, 확인 필요)" : "")}"));
        var skipped = rows.Where(r => r.Key == "").Select(r => r.Name).ToList();
        var tail = skipped.Count > 0 ? "\n\n키가 없는 마법(제외): " + string.Join(", ", skipped) : "";
        if (unreadNames.Count > 0) tail += "\n키를 못 읽은 마법(직접 지정 필요): " + string.Join(", ", unreadNames);
        var ask = "아래처럼 읽었습니다. 적용할까요?\n\n" + lines + tail
                + "\n\n(목록에 없는 스킬은 새로 추가하고, 같은 키를 쓰던 다른 스킬의 키는 비웁니다.\n잘못 읽힌 키는 적용 후 단축키 버튼으로 고치면 됩니다.)";
        // The default asks with a Yes/No box. HotkeyTest passes a function that records the text
        // and answers yes.
        if (!(confirm ?? (q => MessageBox.Show(this, q, "단축키 불러오기", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes))(ask)) return;
        // 글자 인식으로 읽은 키는 모양도 저장해 둔다 (다음부터는 글자 인식 없이 읽힘)
        var kgs = _cfg.Raw["key_glyphs"] as JsonObject ?? (JsonObject)(_cfg.Raw["key_glyphs"] = new JsonObject());
        foreach (var r in rows)
            if (r.How == "글자 인식" && r.Glyph != null && !HotkeyReader.KeyGlyphs.Any(x => x.Item1 == r.Key) && !kgs.ContainsKey(r.Key))
                kgs[r.Key] = r.Glyph.ToPngBase64();
        // Db is computed once since it clones the whole list.
        var db = Db();
        foreach (var r in found)
        {
            // 이 키에 다른 마법이 놓여 있으면 비운다. 이미 목록에 있는 마법이면 단축키만 고쳐 쓴다
            foreach (var o in Sk) if (Hk(o) == r.Key && N(o) != r.Name) o["hk"] = "";
            var cur = Sk.FirstOrDefault(o => N(o) == r.Name);
            if (cur == null)
            {
                // A skill not yet in the list is added with its listed cooldown, glyph and colour.
                var src = db.First(d => N(d) == r.Name);
                cur = new JsonObject { ["n"] = r.Name, ["cd"] = src["cd"]?.DeepClone(), ["hk"] = "", ["g"] = src["g"]?.DeepClone(), ["c"] = src["c"]?.DeepClone(), ["img"] = "" };
                Sk.Add(cur);
            }
            cur["hk"] = r.Key;
        }
        Render();
    }

    /// <summary>시험용: 그림 파일로 단축키 불러오기를 해 보고 한 일을 돌려준다</summary>
    public List<string> HotkeyTest(string png)
    {
        // Runs an import from an image file with automatic confirmation and reports the pairs
        // before and after, the change count and the stored glyph keys.
        var o = new List<string>();
        string Pairs() => string.Join(", ", Sk.Select(s => N(s) + "=" + Hk(s)));
        o.Add($"직업 {_cfg.Job} · 처음: {Pairs()}");
        ImportFrom(RgbImage.Load(png), q => { o.Add("확인 창 내용: " + q.Replace("\n", " / ")); return true; });
        o.Add($"불러온 뒤: {Pairs()}");
        var keys = (_cfg.Raw["key_glyphs"] as JsonObject)?.Select(kv => kv.Key) ?? Array.Empty<string>();
        var names = (_cfg.Raw["name_glyphs"] as JsonObject)?.Select(kv => kv.Key) ?? Array.Empty<string>();
        o.Add($"바뀐 설정 {Changes()}개 · 기억한 키 모양 [{string.Join(",", keys)}]" +
            $" · 기억한 이름 모양 [{string.Join(",", names)}]");
        return o;
    }

    /// <summary>
    /// A null key clears the hotkey. Dropping on another skill's key swaps them: A on q, B on w,
    /// dropping A on w gives A=w and B=q. Dropping on an empty key just moves.
    /// </summary>
    private void Place(int i, string? k)
    {
        _bar.KeyCapture = null;
        _capIdx = -1; _hcap = false;
        var s = Sk[i]; var from = Hk(s);
        if (k == null) s["hk"] = "";
        else if (k != from)
        {
            var swap = Sk.FirstOrDefault(o => o != s && Hk(o) == k);
            s["hk"] = k;
            if (swap != null) swap["hk"] = from;
        }
        Render();
    }

    /// <summary>
    /// The trash is checked first, then key cells, then order cells. A point outside all of them
    /// returns null and cancels the drop.
    /// </summary>
    private string? DropTarget(Point p)
    {
        if (_trash is { } tr && tr.Contains(p)) return "trash";
        foreach (var (key, r) in _kcells) if (r.Contains(p)) return key;
        foreach (var (key, r) in _ocells) if (r.Contains(p)) return key;
        return null;
    }

    /// <summary>
    /// Builds the cast-confirmation tab: paired toggle cards, the scan interval slider and the live
    /// judgement log.
    /// </summary>
    private void TabJudge(double x0, double y0, double w)
    {
        Tx(x0, y0 + 10, "쿨타임 판정", 14, true, "#5a1c0a");
        Tx(x0, y0 + 34, "스킬이 실제로 나갔는지 메시지 창 글로 확인하는 방식을 정합니다.", 8, fill: "#6b4a2a");

        // Two equal cards with a 12-unit gap between them.
        var cw = (w - 12) / 2.0;
        var cards = new[] {
            ("tent", "누르는 순간 바로 시작", "키를 누르면 쿨타임을 먼저 돌리고, 메시지 창 글로 확인되면 확정합니다. 실패·놓침이면 되돌립니다. 확인 전에는 바에 '확인 중'이 보입니다."),
            ("resync", "남은 시간 다시 맞추기", "'N초 후에 쓸 수 있습니다' 글이 뜨면 그 숫자를 게임 글꼴과 맞대어 읽고 남은 쿨타임을 맞춥니다. 확실하지 않으면 읽지 않습니다."),
        };
        double cy1 = y0 + 56;
        for (int i = 0; i < cards.Length; i++)
        {
            var (k, nm, dd) = cards[i];
            var cx = x0 + i * (cw + 12);
            Box(cx, cy1, cw, 104, "#fbf1d6", "#b8884a", r: 10);
            // An empty label keeps the toggle's hit area to the switch alone.
            Toggle(cx + 14, cy1 + 14, k, "");
            Tx(cx + 74, cy1 + 27, nm, 11, true, "#3a1f0c");
            Para(cx + 74, cy1 + 52, dd, cw - 90);
        }

        cy1 += 104 + 12;
        var io = new[] {
            ("panel", "게임 쿨타임 패널로 맞추기", "게임 화면 왼쪽 위 패널의 쿨타임 줄(공격 · 회복 · 버프 · 저주 표시, 스킬명 N초)을 읽어 바를 맞춥니다. 창에 가려졌다가 다시 보이면 그 값으로 다시 맞춥니다. 게임 설정에서 그 패널이 켜져 있어야 하고, 쿨타임 바로 덮어 두어도 읽힙니다."),
            ("calc", "키 · 메시지 창으로 계산하기", "지금까지의 방식입니다. 끄면 누른 키와 메시지 창 글로는 쿨타임을 세지 않습니다. 게임 패널로만 맞추거나, 바를 아이콘 · 단축키 보기로만 쓸 때 끄세요."),
        };
        for (int i = 0; i < io.Length; i++)
        {
            var (k, nm, dd) = io[i];
            var cx = x0 + i * (cw + 12);
            Box(cx, cy1, cw, 104, "#fbf1d6", "#b8884a", r: 10);
            Toggle(cx + 14, cy1 + 14, k, "");
            Tx(cx + 74, cy1 + 27, nm, 11, true, "#3a1f0c");
            Para(cx + 74, cy1 + 52, dd, cw - 90);
        }

        cy1 += 104 + 12;
        Box(x0, cy1, w, 84, "#fbf1d6", "#b8884a", r: 10);
        Tx(x0 + 16, cy1 + 22, "화면 읽기 간격", 11, true, "#3a1f0c");
        // The scan interval runs from 10 to 200 ms.
        Slider(x0 + 180, cy1 + 18, 420, "scan", 10, 200, "ms");
        Tx(x0 + 16, cy1 + 60, "작을수록 빨리 읽지만 CPU를 더 씁니다. 사냥이 많으면 10~25ms를 권합니다.", 8, fill: "#6b4a2a");

        cy1 += 84 + 12;
        var lh = 712.0 - cy1;
        Box(x0, cy1, w, lh, "#2a1208", "#a8741e", 2, 10);
        Tx(x0 + 16, cy1 + 20, "최근 판정 (실시간)", 10, true, "#ffe08a");
        Tx(x0 + 170, cy1 + 20, "키 입력 → 메시지 창 확인 결과가 위에서부터 최신 순으로 보입니다", 8, fill: "#c9a063");
        // One log line per 22 units, after 44 units of header, never fewer than one.
        var maxLines = Math.Max(1, (int)((lh - 44) / 22));
        var ly = cy1 + 46;
        _live.Add(g => DrawLog(g, x0, ly, maxLines));
    }

    /// <summary>판정 기록 (시각 · 종류 · 내용) — 최근 것이 위</summary>
    private void DrawLog(Graphics g, double x0, double ly0, int maxLines)
    {
        // Text is drawn with GDI TextRenderer and centred vertically by measuring it. Unlike the
        // pixel font helpers, the font is not scaled by K.
        void Put(string s, Font font, string col, double x, double y)
        {
            var sz = TextRenderer.MeasureText(s, font, Size.Empty, TextFormatFlags.Left | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, s, font, new Point(S(x), S(y) - sz.Height / 2),
                Pix.Hex(col), TextFormatFlags.Left | TextFormatFlags.NoPadding);
        }
        var rows = new List<(string, string, string, string)>();
        // Reads the bar's message ring newest first and keeps only lines that fit a known kind.
        foreach (var (dt, msg) in _bar.Ring.AsEnumerable().Reverse())
        {
            var t = msg.Trim();
            string kind, col;
            // The order of tests matters. A key line with an arrow and no ignore marker counts as
            // input before the revert, fail, sync and confirm tests. Key lines with the ignore
            // marker come last.
            if (msg.StartsWith("키 ") && msg.Contains('→') && !msg.Contains("무시")) { kind = "입력"; col = "#c9a063"; }
            else if (t.Contains("되돌림")) { kind = "되돌림"; col = "#ffb070"; }
            else if (t.StartsWith("→") && t.Contains("실패")) { kind = "실패"; col = "#ff8a70"; }
            else if (t.StartsWith("→") && t.Contains("맞춤")) { kind = "맞춤"; col = "#8fc8ff"; }
            else if (t.StartsWith("→") && (t.Contains("쿨타임 시작") || t.Contains("버프 시작"))) { kind = "확정"; col = "#7ee08a"; }
            else if (msg.StartsWith("키 ") && msg.Contains("무시")) { kind = "무시"; col = "#a08a6a"; }
            else continue;
            // The leading arrow and surrounding parentheses are stripped so only the message body
            // shows.
            t = t.TrimStart('→', ' ').Trim('(', ')', ' ');
            // Text is cut to 70 characters. The time is taken from each entry's timestamp.
            rows.Add((dt.ToString("HH:mm:ss"), kind, col, t.Length > 70 ? t[..70] : t));
            if (rows.Count >= maxLines) break;
        }
        // Point size converted to pixels. At K=1 and 96 dpi, 9 × 96 / 72 = 12 px.
        float ps = Math.Max(7, (int)Math.Round(9 * K)) * g.DpiX / 72f;
        using var mono = new Font("Consolas", ps, GraphicsUnit.Pixel);
        using var fb = new Font("Malgun Gothic", ps, FontStyle.Bold, GraphicsUnit.Pixel);
        using var fr = new Font("Malgun Gothic", ps, GraphicsUnit.Pixel);
        if (rows.Count == 0)
            Put("아직 기록이 없습니다. 게임에서 스킬 키를 눌러 보세요.", fr, "#fbe9bf", x0 + 190, ly0);
        for (int i = 0; i < rows.Count; i++)
        {
            var ry = ly0 + i * 22;
            Put(rows[i].Item1, mono, "#c9a063", x0 + 16, ry);
            Put(rows[i].Item2, fb, rows[i].Item3, x0 + 110, ry);
            Put(rows[i].Item4, fr, "#fbe9bf", x0 + 190, ry);
        }
    }

    /// <summary>게임 연동 단계 칸 (번호 원, 끝나면 체크 표시)</summary>
    private void Step(double x, double y, double w, double h, int no, bool done)
    {
        Box(x, y, w, h, "#fbf1d6", "#b8884a", r: 10);
        G!.SmoothingMode = SmoothingMode.AntiAlias;
        var c = new Rectangle(S(x + 14), S(y + 16), S(30), S(30));
        using (var b = new SolidBrush(Pix.Hex(done ? "#2e9a4a" : "#8e3516"))) G!.FillEllipse(b, c);
        using (var p = new Pen(Pix.Hex("#5a1c0a"), Math.Max(1, S(1)))) G!.DrawEllipse(p, c);
        if (done)
        {
            using var p = new Pen(Color.White, Math.Max(2, S(3))) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            G!.DrawLines(p, new[] { new Point(S(x + 22), S(y + 31)), new Point(S(x + 27), S(y + 37)), new Point(S(x + 37), S(y + 25)) });
        }
        else Tx(x + 29, y + 31, no.ToString(), 10, true, "#ffffff", anchor: "center");
    }

    /// <summary>
    /// Builds the game link tab: executable, message region, optional mana step and experience
    /// region, numbered in order.
    /// </summary>
    private void TabGame(double x0, double y0, double w)
    {
        Tx(x0, y0 + 10, "게임 연동", 14, true, "#5a1c0a");
        Tx(x0, y0 + 34, "처음 한 번만 순서대로 맞추면 됩니다.", 8, fill: "#6b4a2a");
        var y = y0 + 56;
        // Step 1 counts as done whenever the executable field is not blank.
        Step(x0, y, w, 116, 1, ((string)V["exe"]).Trim() != "");
        Tx(x0 + 58, y + 26, "게임 실행파일", 11, true, "#3a1f0c");
        Tx(x0 + 58, y + 48, "이 프로그램 창이 맨 앞일 때만 키를 셉니다. 게임을 켠 채 '현재 창으로 지정'을 누르고 3초 안에 게임을 클릭하세요.", 8, fill: "#6b4a2a");
        var exeBox = Entry(x0 + 58, y + 68, 220, "exe");
        Button(x0 + 290, y + 68, 170, 32, "현재 창으로 지정", () => GrabExe(exeBox), UiArt.Plaque.Regular, 9);
        var exeY = y + 84;
        // The note set by GrabExe is drawn live, so the countdown and result show without a
        // Render.
        _live.Add(g => TxG(g, x0 + 58 + 414, exeY, _note, 8, false, CSub));
        Toggle(x0 + w - 330, y + 72, "gameonly", "게임 창이 맨 앞일 때만 인식");
        y += 128;

        var regDone = _cfg.Region != null;
        // Recorded so TickUi can tell when the region was set from outside this tab and rebuild
        // it.
        _regDrawn = regDone;
        Step(x0, y, w, 84, 2, regDone);
        Tx(x0 + 58, y + 26, "메시지 창 영역", 11, true, "#3a1f0c");
        Tx(x0 + 58, y + 50, "「○○를 외웠습니다.」 글이 뜨는 채팅 창 부분을 드래그해 지정합니다. 쿨타임 바가 이 영역을 가리면 안 됩니다.", 8, fill: "#6b4a2a");
        Tx(x0 + w - 300, y + 42, regDone ? "지정됨" : "아직 안 함", 10, true, regDone ? "#2e7a2e" : "#a04020", anchor: "center");
        // The picker calls Render when done, so the step's done state and button style update.
        Button(x0 + w - 200, y + 26, 180, 34, "영역 지정하기", () => _bar.PickRegion(this, Render), regDone ? UiArt.Plaque.Regular : UiArt.Plaque.Highlight);
        y += 96;

        // The number of the experience step: 4 when the mana step is shown, 3 otherwise.
        int expStep = 4;
        if (HasMana)
        {
            // The mana step stretches down to 616 units.
            double h = 616 - y;
            Step(x0, y, w, h, 3, _cfg.Raw["mana_region"] is JsonArray);
            Tx(x0 + 58, y + 26, "백호의희원 쿨타임 (마력 영역 · 선택)", 11, true, "#3a1f0c");
            Tx(x0 + 58, y + 50, "마력 소모 50% · 현재 마력 1만당 0.42초 (최소 1초) · 용겸 제삼봉~제구봉 딜레이 감소. 누르기 직전 마력을 읽고, 못 읽으면 '평소 마력'을 씁니다.", 8, fill: "#6b4a2a");
            var ry = y + 78;
            Tx(x0 + 58, ry + 16, "마력 숫자", 10, true);
            bool mreg = _cfg.Raw["mana_region"] is JsonArray;
            var my = ry + 16;
            _live.Add(g =>
            {
                var last = LastMana();
                // The readout counts as live within 1.5 s, which is stricter than the lamp's 3 s.
                bool lit = last != null && _bar.Eng.Now() - last.Value.Item1 < 1.5;
                var (mt, mc) = !mreg ? ("아직 안 함", "#a04020")
                    : !lit ? (_bar.ManaSnapped ? "못 읽음 · cooldown_debug 에 화면 저장함" : "지정됨 · 읽는 중…", "#a04020")
                    : ("지정됨 · 지금 " + last!.Value.Item2.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture), "#2e7a2e");
                TxG(g, x0 + 150, my, mt, 10, true, mc);
            });
            Button(x0 + 470, ry, 168, 32, "마력 영역 지정", () => _bar.PickManaRegion(this, Render), UiArt.Plaque.Regular, 9);
            ry += 46;
            Tx(x0 + 58, ry + 16, "평소 마력", 10, true);
            Stepper(x0 + 150, ry, "mana", 0, 99999);
            Tx(x0 + 280, ry + 16, "만", 10, true);
            Tx(x0 + 330, ry + 16, "무기", 10, true);
            var yi = (int)V["yong"];
            if (yi < 0 || yi >= Rules.YongNames.Length) yi = 0;
            Dropdown(x0 + 380, ry, 258, Rules.YongNames.ToList(), Rules.YongNames[yi],
                v => { V["yong"] = Math.Max(0, Array.IndexOf(Rules.YongNames, v)); Render(); });
            ry += 46;
            Tx(x0 + 58, ry + 16, "백호의희원'첨", 10, true);
            Tx(x0 + 180, ry + 16, "마지막 파티원 마력", 9, fill: "#6b4a2a");
            Stepper(x0 + 310, ry, "pmana", 0, 99999);
            Tx(x0 + 440, ry + 16, "만  (파티원 마력 ÷ 1만 초 · 혼자면 0)", 9, fill: "#6b4a2a");
            // Removes the learned value and saves the file immediately, outside Apply.
            if (_cfg.CheomCd != null) Button(x0 + w - 200, ry, 180, 32, "'첨 맞춘 값 지우기", () => { _cfg.Raw.Remove("cheom_cd"); _cfg.SaveFile(); Render(); }, UiArt.Plaque.Regular, 8);
            var ey = ry + 54;
            _live.Add(g =>
            {
                // Drawn live so the result follows the mana fields as they change. The second part
                // switches between the learned value and the formula value.
                var txt = $"→ 백호의희원 쿨타임 {ManaCd():0.#}초";
                if (_cfg.CheomCd != null) txt += $"  ·  '첨 {PartyCd():0.#}초 (게임 글로 맞춘 값, 파티가 바뀌면 다시 맞춤)";
                else txt += $"  ·  '첨 {PartyCd(false):0.#}초 ({(PManaVal() > 0 ? "마지막 파티원 마력" : "파티원 마력을 안 적으면 내 마력")} ÷ 1만, 쓰다가 게임 글로 자동으로 맞춤)";
                TxG(g, x0 + 58, ey, txt, 10, true, "#7e2410");
            });
            y += h + 12;
        }
        else
        {
            Box(x0, y, w, 64, "#2a1208", "#a8741e", 2, 10);
            Tx(x0 + 16, y + 32, "팁: 쿨타임 바는 메시지 창 영역과 겹치지 않는 곳에 두세요. 겹치면 글이 가려져 판정이 틀립니다.", 9, fill: "#fbe9bf");
            y += 76; expStep = 3;
        }

        bool expDone = _cfg.Raw["exp_region"] is JsonArray;
        Step(x0, y, w, 84, expStep, expDone);
        Tx(x0 + 58, y + 26, "경험치 영역 (사냥 효율 · 선택)", 11, true, "#3a1f0c");
        Tx(x0 + 58, y + 50, "경험치 통 옆 초록 숫자를 드래그해 지정하면 경험치 바 · 십억경 개수 · ▶/■ 사냥 효율이 바에 보입니다.", 8, fill: "#6b4a2a");
        Tx(x0 + w - 300, y + 42, expDone ? "지정됨" : "아직 안 함", 10, true, expDone ? "#2e7a2e" : "#a04020", anchor: "center");
        Button(x0 + w - 200, y + 26, 180, 34, "경험치 영역 지정", () => _bar.PickExpRegion(this, () =>
        {
            // After an experience region is picked, exp_on is reloaded into both V and the
            // snapshot, so it is not counted as an unapplied change.
            V["exp"] = Cfg("exp_on", false); _origV["exp"] = V["exp"]; Render();   // 영역을 지정하면 바에 보이게 한다 (적용은 따로)
        }));
    }

    /// <summary>
    /// A one-shot 3-second timer gives the user time to click the game window, then reads the
    /// foreground executable. The disposed checks cover the form or the box closing meanwhile.
    /// </summary>
    private void GrabExe(TextBox box)
    {
        _note = "3초 안에 게임 창을 클릭하세요…";
        Invalidate();
        var t = new System.Windows.Forms.Timer { Interval = 3000 };
        t.Tick += (_, _) =>
        {
            t.Stop(); t.Dispose();
            var exe = WinApi.FgExe();
            if (exe != "" && !IsDisposed) { V["exe"] = exe; if (!box.IsDisposed) box.Text = exe; }
            _note = exe != "" ? "인식: " + exe : "인식 실패";
            if (!IsDisposed) Invalidate();
        };
        t.Start();
    }

    /// <summary>
    /// Experience amounts are formatted by ExpTracker, the same as elsewhere.
    /// </summary>
    private static string FmtExp(double v, bool signed = false) => ExpTracker.FmtExp(v, signed);

    /// <summary>
    /// Active hunting seconds are formatted by ExpTracker as hours, minutes and seconds.
    /// </summary>
    private static string FmtHms(double sec) => ExpTracker.FmtHms(sec);

    /// <summary>
    /// Builds the hunting tab: auto start, the start/stop hotkey, and the last ten hunt records.
    /// </summary>
    private void TabHunt(double x0, double y0, double w)
    {
        Tx(x0, y0 + 10, "사냥 효율", 14, true, "#5a1c0a");
        Tx(x0, y0 + 34, $"사냥을 끝내면 결과가 바로 아래 기록에 저장됩니다 (최근 {ExpTracker.HuntLogMax}개만 보관).", 8, fill: "#6b4a2a");

        var yH = y0 + 56;
        Box(x0, yH, w, 150, "#fbf1d6", "#b8884a", r: 10);
        Toggle(x0 + 16, yH + 16, "hauto", "경험치가 오르면 사냥 계산을 저절로 시작 (■ 로 끝낸 뒤에도 다시 오르면 새 사냥으로 시작)");
        var yB = yH + 66;
        Tx(x0 + 16, yB + 16, "시작 / 끝 단축키", 11, true, "#3a1f0c");
        var hk = (string)V["hhk"];
        // The prompt flag is shown through a full Render. The capture callback clears the flag and
        // stores the key, and "esc" clears it.
        Button(x0 + 170, yB, 170, 34, _hcap ? "키를 누르세요…" : hk != "" ? hk : "키 지정", () =>
        {
            _hcap = true; Render();
            _bar.KeyCapture = n =>
            {
                _hcap = false; V["hhk"] = n == "esc" ? "" : n; Render();
            };
        }, hk == "" ? UiArt.Plaque.Highlight : UiArt.Plaque.Regular);
        Button(x0 + 350, yB, 90, 34, "지우기", () => { _bar.KeyCapture = null; _hcap = false; V["hhk"] = ""; Render(); }, UiArt.Plaque.Regular, 9);
        // Warns when the hunt hotkey equals a skill's hotkey.
        var usedBy = hk == "" ? null : Sk.FirstOrDefault(o => Hk(o) == hk);
        Tx(x0 + 456, yB + 16, usedBy != null ? "이 키는 스킬 「" + N(usedBy) + "」 키와 같습니다. 다른 키로 바꿔 주세요."
            : "한 번 누르면 사냥 시작, 다시 누르면 끝 (예: Shift+5). 게임 창이 맨 앞일 때만 · 채팅 중엔 무시.", 8, usedBy != null, usedBy != null ? "#a04020" : "#6b4a2a");
        Tx(x0 + 16, yB + 56, "'적용'을 눌러야 단축키와 자동 시작이 바에 반영됩니다. 경험치 영역은 게임 연동 탭에서 지정합니다. ", 8, fill: "#6b4a2a");

        var yT = yH + 164;
        // The last ten records, newest first.
        var log = (_cfg.Raw["hunt_log"] as JsonArray)?.OfType<JsonObject>().TakeLast(ExpTracker.HuntLogMax).Reverse().ToList() ?? new List<JsonObject>();
        var hLog = 702 - yT;
        Box(x0, yT, w, hLog, "#fbf1d6", "#b8884a", r: 10);
        Tx(x0 + 16, yT + 22, "최근 사냥 기록", 11, true, "#3a1f0c");
        if (log.Count > 0) Button(x0 + w - 136, yT + 8, 120, 30, "기록 지우기", () =>
        {
            // Clearing replaces the log with an empty array and saves at once. The confirmation
            // states it cannot be undone.
            if (MessageBox.Show(this, $"사냥 기록 {log.Count}개를 모두 지울까요? 되돌릴 수 없습니다.", "사냥 기록", MessageBoxButtons.YesNo) == DialogResult.Yes)
            { _cfg.Raw["hunt_log"] = new JsonArray(); _cfg.SaveFile(); Render(); }
        }, UiArt.Plaque.Danger, 9);

        // 머리줄
        var ys = yT + 54;
        foreach (var (l, c) in new[] { ("끝난 때", 16), ("사냥 시간", 200), ("번 경험치", 330), ("십억경", 470), ("시간당 경험치", 570) })
            Tx(x0 + c, ys, l, 9, true, "#6b4a2a");
        using (var p = new Pen(Pix.Hex("#b8884a"))) G!.DrawLine(p, S(x0 + 12), S(ys + 14), S(x0 + w - 12), S(ys + 14));
        if (log.Count == 0)
        {
            Tx(x0 + 16, ys + 44, "아직 기록이 없습니다. 바의 ▶ (또는 단축키)로 시작하고 ■ 로 끝내면 여기에 쌓입니다.", 9, fill: "#6b4a2a");
            return;
        }
        // The best rate is highlighted only when positive. The star is added only when there is
        // more than one record.
        double best = log.Max(r => Settings.Num(r["rate"]));
        for (int i = 0; i < log.Count; i++)
        {
            var r = log[i];
            var yy = ys + 34 + i * 30;
            if (i % 2 == 0) using (var sb = new SolidBrush(Pix.Hex("#f1dcae"))) G!.FillRectangle(sb, Rectangle.FromLTRB(S(x0 + 10), S(yy - 14), S(x0 + w - 10), S(yy + 14)));
            bool b = Settings.Num(r["rate"]) == best && best > 0;
            var fill = b ? "#8e3516" : CInk;
            // The end time is preferred, falling back to the date field.
            var dt = r["end"]?.GetValue<string>() ?? r["date"]?.GetValue<string>() ?? "";
            Tx(x0 + 16, yy, dt, 10, false, fill);
            Tx(x0 + 200, yy, FmtHms(Settings.Num(r["active"])), 10, fill: fill);
            Tx(x0 + 330, yy, FmtExp(Settings.Num(r["gained"]), signed: true), 10, fill: fill);
            Tx(x0 + 470, yy, $"{(int)Settings.Num(r["conv"])}개", 10, fill: fill);
            Tx(x0 + 570, yy, FmtExp(Settings.Num(r["rate"])) + (b && log.Count > 1 ? "   ★ 최고" : ""), 10, b, fill);
        }
    }

    /// <summary>
    /// Builds the look tab, or hands over to TabOrder while the order editor is open in one-row
    /// mode.
    /// </summary>
    private void TabLook(double x0, double y0, double w)
    {
        if (_ordEdit && (string)V["order"] == OrderModes[1]) { TabOrder(x0, y0, w); return; }
        // Any other order mode leaves the editor, so switching modes closes it.
        _ordEdit = false;
        Tx(x0, y0 + 10, "화면 · 모양", 14, true, "#5a1c0a");
        Tx(x0, y0 + 34, "'적용'을 누르면 게임 위 쿨타임 바에 바로 반영됩니다.", 8, fill: "#6b4a2a");

        var y = y0 + 56;
        var orderLine = new[] {
            "실제 키보드 줄 그대로 놓습니다",
            RowOrd.Count > 0 ? "직접 정한 순서대로 한 줄로" : "키보드 순서대로 한 줄로 늘어놓습니다",
            "스킬 목록에 적힌 순서대로 놓습니다" };
        var cw = (w - 24) / 3.0;
        for (int k = 0; k < 3; k++)
        {
            var v = OrderModes[k]; var x = x0 + k * (cw + 12);
            bool sel = (string)V["order"] == v;
            Box(x, y, cw, 78, sel ? "#fff3d0" : "#fbf1d6", sel ? "#8e3516" : "#b8884a", sel ? 3 : 1, 10);
            Tx(x + 16, y + 26, (sel ? "● " : "○ ") + v, 11, true, sel ? "#8e3516" : "#3a1f0c");
            Tx(x + 16, y + 54, orderLine[k], 8, fill: "#6b4a2a");
            // Picking a card only sets V and re-renders. The bar sees the mode after Apply.
            Clickable(Rs(x, y, cw, 78), () => { V["order"] = v; Render(); });
            // The custom order button appears only on the selected one-row card.
            if (k == 1 && sel) Button(x + cw - 158, y + 40, 146, 28, "순서 직접 정하기", () => { _ordEdit = true; _ordSel = -1; Render(); }, UiArt.Plaque.Regular, 8);
        }
        y += 90;
        var c2 = (w - 12) / 2;
        // Icon size runs from 36 to 110, and opacity from 30 to 100 percent.
        var sliders = new[] { ("아이콘 크기", "size", 36, 110, ""), ("투명도", "alpha", 30, 100, "%") };
        for (int i = 0; i < 2; i++)
        {
            var (nm, key, lo, hi, unit) = sliders[i];
            var x = x0 + i * (c2 + 12);
            Box(x, y, c2, 84, "#fbf1d6", "#b8884a", r: 10);
            Tx(x + 16, y + 24, nm, 11, true, "#3a1f0c");
            Slider(x + 16, y + 52, c2 - 100, key, lo, hi, unit);
        }
        y += 96;
        var chips = new List<(string? Key, string Label)> { ("gamevis", "게임 창이 맨 앞일 때만 쿨타임 바 보이기 (브라우저 등 다른 프로그램으로 바꾸면 숨김)"),
            ("buffsep", "버프 스킬은 키보드 밖 '버프' 칸에 따로 모아 보기"), ("ultsep", "필살기(쿨타임 120초 이상)는 왼쪽에 크게 따로 보기"),
            ("pixel", "새 픽셀아트 스킬 아이콘 쓰기 (끄면 게임 원본 그림 · 전사 전체 · 도사 일부, 나머지는 준비 중)"),
            ("bufffx", "버프 반짝임"),
            ("status", "메시지 창 영역을 지정하지 않았을 때 안내 글자 보이기"),
            ("upd", "프로그램을 켤 때 새 버전 확인하기 (새 버전이 있으면 물어본 뒤 자동 업데이트)"),
            ("exp", "경험치 바 · 십억경 개수 · 사냥 효율(▶ 시작 / ■ 끝) 보이기 (게임 연동에서 경험치 영역 지정)"),
            ("tele", "익명 사용 통계 보내기 (판정 성공·실패 횟수만. 화면·채팅·캐릭터 이름은 보내지 않음)"),
            ("snap", "판정이 어긋난 순간의 상태창 그림(앞뒤 5초)을 보내 판정 고치기에 쓰기 (다른 분의 채팅이 섞일 수 있음, 30일 뒤 삭제)")
        };
        // 지속시간 표시 — 디버프가 있는 직업만 둔다
        if (DebuffNames.Count > 0) chips.Insert(3, (null, "지속시간 표시"));
        // Each row gets the remaining height divided by row count, between 34 and 44 units. For
        // example, 400 units over 10 rows gives 40.
        var rowH = Math.Max(34.0, Math.Min(44.0, Math.Floor((708 - y - 18) / (double)chips.Count)));
        Box(x0, y, w, 16 + rowH * chips.Count + 2, "#fbf1d6", "#b8884a", r: 10);
        for (int i = 0; i < chips.Count; i++)
        {
            var (k, nm) = chips[i];
            var cy = y + 16 + rowH * i;
            // A null key marks the duration row. It has no toggle, only per-debuff chips.
            if (k == null)
            {
                Tx(x0 + 16 + 60, cy + 13, nm, 10, fill: CInk);
                Chips(x0 + 190, cy + 13, DebuffNames, DurOff);
            }
            else
            {
                Toggle(x0 + 16, cy, k, nm);
                // The flash chips list one named skill first, then the other buffs.
                if (k == "bufffx")
                    Chips(x0 + 190, cy + 13, new[] { "파력무참진" }.Concat(BuffNames.Where(n => n != "파력무참진")).ToList(), FxOff);
            }
        }
    }

    /// <summary>스킬별 켜기/끄기 알약 줄</summary>
    private void Chips(double x, double cy, List<string> names, HashSet<string> store)
    {
        // A chip is "on" when its name is absent from the store, so the store holds only
        // exclusions.
        Tx(x, cy, "스킬별:", 8, fill: "#6b4a2a");
        x += 46;
        foreach (var nm in names)
        {
            bool inc = !store.Contains(nm);
            // Chip width is 30 plus 13 per character. A three-character name gives 69 units.
            double cw = 30 + 13 * nm.Length;
            Box(x, cy - 12, cw, 24, inc ? "#fff3d0" : "#e6dcc6", inc ? "#8e3516" : "#b8a888", inc ? 2 : 1, 12);
            Tx(x + cw / 2, cy, (inc ? "● " : "") + nm, 8, inc, inc ? "#8e3516" : "#9a8a6a", anchor: "center");
            // Remove returns false when the name was absent, so each click toggles the name in or
            // out.
            Clickable(Rs(x, cy - 12, cw, 24), () => { if (!store.Remove(nm)) store.Add(nm); Render(); });
            x += cw + 6;
        }
    }

    // ── 한 줄 배치 순서를 직접 정하는 화면 ──
    private void TabOrder(double x0, double y0, double w)
    {
        // Builds the one-row order editor: a grid of the skills on keys, move buttons for the
        // selected one, and a reset.
        Tx(x0, y0 + 10, "한 줄 순서 직접 정하기", 14, true, "#5a1c0a");
        Tx(x0, y0 + 34, "스킬을 끌어 원하는 자리에 놓거나, 스킬을 누른 뒤 아래 단추로 옮깁니다. '적용'을 누르면 쿨타임 바에 반영됩니다.", 8, fill: "#6b4a2a");
        Button(x0 + w - 210, y0 - 2, 210, 34, "← 화면 · 모양으로", () => { _ordEdit = false; Render(); }, UiArt.Plaque.Regular, 9);
        var list = OrdList();
        var my = y0 + 60;
        if (list.Count == 0)
        {
            Box(x0, my, w, 70, "#fbf1d6", "#b8884a", r: 10);
            Tx(x0 + 20, my + 35, "키에 놓인 스킬이 없습니다. 「스킬과 단축키」에서 스킬을 키에 먼저 놓아 주세요.", 10, fill: "#6b4a2a");
            return;
        }
        // Cells sit 80 units apart. A 940-unit width fits (940 − 14) / 80 = 11 columns.
        int cols = Math.Max(1, (int)((w - 28 + 14) / 80));
        int nrow = (list.Count + cols - 1) / cols;
        Box(x0, my, w, 22 + nrow * 122, "#fbf1d6", "#b8884a", r: 10);
        for (int i = 0; i < list.Count; i++)
        {
            var idx = list[i];
            var lk = Look(Sk[idx]);
            var cx = x0 + 14 + (i % cols) * 80;
            var cy = my + 14 + (i / cols) * 122;
            bool sel = idx == _ordSel;
            if (sel) Box(cx - 6, cy - 4, 78, 116, "#fff3d0", "#8e3516", 3, 8);
            Tx(cx + 33, cy + 8, (i + 1).ToString(), 8, true, sel ? "#8e3516" : CFade, anchor: "center");
            Im(UiArt.KeyImg(Hk(Sk[idx]).ToUpperInvariant(), lk, S(66), S(66), K, BuffNames.Contains(lk.N)), cx, cy + 18);
            double fs = 8; while (fs > 6 && TxW(lk.N, fs, sel) > 78) fs -= 0.5;
            Tx(cx + 33, cy + 18 + 66 + 12, lk.N, fs, sel, sel ? "#8e3516" : "#3a1f0c", anchor: "center");
            // The drop key uses the position in the list, not the Sk index, so dropping on it
            // means insert at that position.
            var rect = Rs(cx - 6, cy - 4, 78, 116); var k = "ord:" + i;
            _ocells[k] = rect;
            var hot = AddHot(rect, null, Cursors.SizeAll);
            // A press without movement toggles the selection, and moving drags the skill to a new
            // position.
            hot.Down = p => _drag = new Drag { I = idx, Start = p, At = p, Click = () =>
            {
                _ordSel = _ordSel == idx ? -1 : idx; Render();
            } };
        }
        my += 22 + nrow * 122 + 14;
        // The selected skill's position, or -1 when nothing is selected or the skill is no longer
        // on a key.
        var pos = list.IndexOf(_ordSel);
        Box(x0, my, w, 96, "#fbf1d6", "#b8884a", r: 10);
        Tx(x0 + 18, my + 24, pos >= 0 ? $"고른 스킬: {N(Sk[_ordSel])} ({pos + 1}번째)" : "옮길 스킬을 위에서 눌러 고르세요",
            10, true, pos >= 0 ? "#8e3516" : "#6b4a2a");
        double bx = x0 + 18, byy = my + 48;
        if (pos >= 0)
        {
            int cur = _ordSel;
            Button(bx, byy, 120, 32, "맨 앞으로", () => OrdMove(cur, 0), UiArt.Plaque.Regular, 9); bx += 132;
            // The arrow buttons look up the current position each time, so repeats keep moving one
            // step further.
            Button(bx, byy, 120, 32, "◀ 앞으로", () => OrdMove(cur, Math.Max(0, OrdList().IndexOf(cur) - 1)), UiArt.Plaque.Regular, 9, true); bx += 132;
            Button(bx, byy, 120, 32, "뒤로 ▶", () => OrdMove(cur, OrdList().IndexOf(cur) + 1), UiArt.Plaque.Regular, 9, true); bx += 132;
            // int.MaxValue is clamped by OrdMove to the end of the list.
            Button(bx, byy, 120, 32, "맨 뒤로", () => OrdMove(cur, int.MaxValue), UiArt.Plaque.Regular, 9);
        }
        // Emptying RowOrd reverts to keyboard order.
        if (RowOrd.Count > 0) Button(x0 + w - 18 - 230, byy, 230, 32, "키보드 순서로 되돌리기",
            () => { RowOrd = new(); _ordSel = -1; Render(); }, UiArt.Plaque.Regular, 9);
        // 설명은 두 줄
        my += 108;
        Tx(x0 + 4, my + 8, RowOrd.Count > 0 ? "지금은 직접 정한 순서입니다. 새로 키에 놓은 스킬은 맨 뒤에 키보드 순서로 붙습니다."
            : "지금은 키보드 순서입니다. 스킬을 하나라도 옮기면 직접 정한 순서로 바뀝니다.", 8, fill: "#6b4a2a");
        Tx(x0 + 4, my + 28, "필살기를 왼쪽에 크게 따로 보거나 버프를 '버프' 칸에 모아 볼 때는, 그 칸 안에서도 이 순서를 따릅니다. 순서는 직업마다 따로 저장됩니다.", 8, fill: "#6b4a2a");
    }

    /// <summary>키에 놓인 스킬을 한 줄 순서대로 (Sk 자리 목록)</summary>
    private List<int> OrdList() => Enumerable.Range(0, Sk.Count).Where(i => Hk(Sk[i]) != "")
        .OrderBy(i => (BarLayout.RowRank(RowOrd, N(Sk[i]), Hk(Sk[i])), i)).ToList();

    /// <summary>스킬 한 칸을 따로 옮기기 — 맨 앞으로 · ◀ ▶ · 맨 뒤로 단추</summary>
    private void OrdMove(int skIdx, int pos)
    {
        // Moves skill skIdx to position pos in the current order. The list without it is used, so
        // pos is clamped to 0..Count.
        var list = OrdList();
        if (!list.Remove(skIdx)) return;
        list.Insert(Math.Clamp(pos, 0, list.Count), skIdx);
        // RowOrd becomes the full name list, so any move fixes the order of every keyed skill. For
        // example, moving the last of A,B,C to 0 gives C,A,B.
        RowOrd = list.Select(i => N(Sk[i])).ToList();
        // Keeps the moved skill selected so the arrow buttons keep working on it.
        _ordSel = skIdx;
        Render();
    }

    // ── 직업 · 적용 ──

    private void SetJob(string v)
    {
        // Switching to a job that is not ready only shows the footer note.
        if (v == _cfg.Job) return;
        if (!(Rules.Root["jobs"]?[v]?["ready"]?.GetValue<bool>() ?? false))
        {
            _jnote = v + " 스킬은 아직 준비 중이에요. 다음 업데이트에서 만나요.";
            Render();
            return;
        }
        _jnote = "";
        _bar.KeyCapture = null;
        _capIdx = -1; _hcap = false;
        // The bar switches job first. LoadWork then reads that job's skills and order, and any
        // unapplied edits for the old job are dropped.
        _bar.SwitchJob(v);
        LoadWork();
        Snap();
        Render();
    }

    /// <summary>
    /// Writes every working value into Raw in a fixed shape, then calls the bar to take effect.
    /// Unless closing, it reloads and snapshots so the counter returns to zero.
    /// </summary>
    private void Apply(bool close)
    {
        var raw = _cfg.Raw;
        // The parsed whole-number mana is written, not the typed text.
        raw["mana_man"] = ManaVal();
        // A changed party mana discards the cooldown learned from game text, since it was measured
        // for the old value.
        if (PManaVal() != (int)Settings.Num(raw["party_mana_man"]))
        {
            raw["party_mana_man"] = PManaVal();
            raw.Remove("cheom_cd");  // 파티원 마력이 바뀌면 게임 글로 맞춘 '첨 값은 버린다
        }
        raw["yong"] = (int)V["yong"];
        // 목록에 있는 스킬은 목록 쿨타임으로 맞춘다 (쿨타임을 모르는 스킬은 적은 값 그대로)
        var dbCd = Db().ToDictionary(N, x => Settings.Num(x["cd"]));
        var unknown = Job["unknown"].AsArray().Select(x => x!.GetValue<string>()).ToHashSet();
        foreach (var o in Sk)
            if (dbCd.TryGetValue(N(o), out var cd) && !unknown.Contains(N(o))) o["cd"] = cd;
        raw["size"] = (int)V["size"];
        // Percent back to a fraction. For example, 80 becomes 0.8.
        raw["alpha"] = (int)V["alpha"] / 100.0;
        raw["show_status"] = (bool)V["status"];
        raw["buff_sep"] = (bool)V["buffsep"];
        raw["ult_sep"] = (bool)V["ultsep"];
        raw["icon_style"] = (bool)V["pixel"] ? "pixel" : "game";
        raw["panel_read"] = (bool)V["panel"];
        raw["calc_on"] = (bool)V["calc"];
        raw["order"] = (string)V["order"];
        raw["scan_ms"] = (int)V["scan"];
        raw["game_only"] = (bool)V["gameonly"];
        // Entries are split on commas, trimmed, lowercased and emptied out. An empty result falls
        // back to one default executable.
        var exes = ((string)V["exe"]).Split(',').Select(x => x.Trim().ToLowerInvariant()).Where(x => x != "").ToList();
        raw["game_exe"] = new JsonArray((exes.Count > 0 ? exes : new List<string> { "msw.exe" }).Select(x => (JsonNode?)x).ToArray());
        raw["tentative"] = (bool)V["tent"];
        raw["resync_ocr"] = (bool)V["resync"];
        raw["update_check"] = (bool)V["upd"];
        // The telemetry and snap choices and their asked flags are written only when they differ
        // from the snapshot.
        if ((bool)V["tele"] != (bool)_origV["tele"])
        {
            raw["telemetry"] = (bool)V["tele"];
            raw["tele_asked"] = true;
        }
        if ((bool)V["snap"] != (bool)_origV["snap"])
        {
            raw["snap_send"] = (bool)V["snap"];
            raw["snap_asked"] = true;
        }
        raw["exp_on"] = (bool)V["exp"];
        raw["hunt_auto"] = (bool)V["hauto"];
        raw["bar_game_only"] = (bool)V["gamevis"];
        raw["hunt_hk"] = ((string)V["hhk"]).Trim();
        raw["buff_fx"] = (bool)V["bufffx"];
        raw["buff_fx_off"] = new JsonArray(FxOff.OrderBy(x => x, StringComparer.Ordinal).Select(x => (JsonNode?)x).ToArray());
        raw["dur_off"] = new JsonArray(DurOff.OrderBy(x => x, StringComparer.Ordinal).Select(x => (JsonNode?)x).ToArray());
        // row_order holds one entry per job. An empty RowOrd removes the current job's entry
        // instead of saving an empty list.
        var ro = raw["row_order"] as JsonObject ?? (JsonObject)(raw["row_order"] = new JsonObject());
        if (RowOrd.Count > 0) ro[_cfg.Job] = new JsonArray(RowOrd.Select(x => (JsonNode?)x).ToArray());
        else ro.Remove(_cfg.Job);
        // Each skill is rebuilt with exactly name, cooldown, hotkey, glyph, colour and image. Any
        // other field on a row is not written back.
        raw["skills"] = new JsonArray(Sk.Select(s => (JsonNode?)new JsonObject
        {
            ["n"] = N(s), ["cd"] = s["cd"]?.DeepClone(), ["hk"] = Hk(s),
            ["g"] = s["g"]?.DeepClone(), ["c"] = s["c"]?.DeepClone(), ["img"] = s["img"]?.DeepClone() ?? (JsonNode)"",
        }).ToArray());
        _bar.KeyCapture = null;
        _capIdx = -1; _hcap = false;
        _bar.ApplySettings();
        // When closing, FormClosed does the cleanup and the reload is skipped.
        if (close) { Close(); return; }
        LoadWork();
        Snap();
        Render();
    }

    // ── 시험 ──

    public List<string> SelfTest()
    {
        // Runs a scripted sequence of swap, clear, revert, apply, reorder and job switch, and
        // returns a description of each step. It needs at least two skills and another ready job.
        var o = new List<string>();
        string Pairs() => string.Join(",", Sk.Select(s => N(s) + "=" + Hk(s)));
        o.Add("처음: " + Pairs());
        int a = 0, b = 1;
        var k1 = Hk(Sk[b]);
        Place(a, k1);
        o.Add($"{N(Sk[a])}를 {k1}로 (자리 바꿈) → {N(Sk[a])}={Hk(Sk[a])}, {N(Sk[b])}={Hk(Sk[b])}, 바뀐 설정 {Changes()}개");
        Place(a, null);
        o.Add($"{N(Sk[a])} 키 해제 → '{Hk(Sk[a])}', 바뀐 설정 {Changes()}개");
        Revert();
        o.Add($"되돌리기 → {N(Sk[a])}={Hk(Sk[a])}, {N(Sk[b])}={Hk(Sk[b])}, 바뀐 설정 {Changes()}개");
        V["size"] = 64;
        V["alpha"] = 80;
        FxOff.Add("진백호령");
        o.Add($"크기·투명도·반짝임 바꿈 → 바뀐 설정 {Changes()}개");
        Place(a, "f1");
        Apply(false);
        var savedHk = (_cfg.Raw["skills"] as JsonArray)!.OfType<JsonObject>().First(x => N(x) == N(Sk[a]))["hk"];
        o.Add($"적용 → 파일 size={_cfg.Raw["size"]} alpha={_cfg.Raw["alpha"]} buff_fx_off={_cfg.Raw["buff_fx_off"]?.ToJsonString()} {N(Sk[a])}={savedHk}, 바뀐 설정 {Changes()}개");
        var ord = OrdList();
        if (ord.Count >= 2)
        {
            V["order"] = OrderModes[1];
            OrdMove(ord[^1], 0);
            Apply(false);
            var saved = ((_cfg.Raw["row_order"] as JsonObject)?[_cfg.Job] as JsonArray)?.Select(x => x!.GetValue<string>()).ToList();
            o.Add($"한 줄 순서: 마지막 스킬을 맨 앞으로 → 저장된 첫 스킬 {saved?.FirstOrDefault()} ({N(Sk[ord[^1]])} 이어야 함), 바뀐 설정 {Changes()}개");
        }
        var old = _cfg.Job;
        var other = Rules.Root["jobs"].AsObject().Select(kv => kv.Key)
            .First(k => k != old && (Rules.Root["jobs"][k]?["ready"]?.GetValue<bool>() ?? false));
        SetJob(other);
        o.Add($"직업 {old} → {_cfg.Job}: 스킬 {Sk.Count}개 ({string.Join(",", Sk.Take(4).Select(N))}…), by_job 에 {old} 저장 {_cfg.Raw["by_job"]?[old] != null}");
        SetJob(old);
        o.Add($"다시 {old}: {N(Sk[a])}={Hk(Sk[a])} (f1 이어야 함), 스킬 {Sk.Count}개");
        V["mana"] = "9";
        V["yong"] = 7;
        o.Add("도사 백호의희원 계산: 마력 9만 · 용겸제구봉 → " + ManaCd() + "초");
        return o;
    }

    /// <summary>
    /// Visits every tab, hovers every hit rectangle, focuses every text box and draws a snapshot.
    /// The skill and look tabs also run scripted drags.
    /// </summary>
    public void UiWalk(Action<string> log)
    {
        foreach (var tab in new[] { "skill", "judge", "game", "hunt", "look" })
        {
            ShowTab(tab);
            Application.DoEvents();
            log($"탭 {tab}: 칸 {_hots.Count}개, 글 상자 {Controls.OfType<TextBox>().Count()}개");
            foreach (var h in _hots.ToList())
            {
                var c = new Point(h.R.X + h.R.Width / 2, h.R.Y + h.R.Height / 2);
                // A mouse move with no button pressed only exercises hover Enter and Leave, never
                // clicks.
                OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, c.X, c.Y, 0));
                Application.DoEvents();
            }
            foreach (var tb in Controls.OfType<TextBox>().ToList())
            {
                tb.Focus();
                Application.DoEvents();
            }
            if (tab == "skill") UiDragNav(log);
            if (tab == "look") UiOrder(log);
            using var shot = new Bitmap(Width, Height);
            DrawToBitmap(shot, new Rectangle(Point.Empty, Size));
        }
    }

    /// <summary>
    /// Saves the mode and row order, runs a scripted drag and a move to the end, then restores
    /// both.
    /// </summary>
    private void UiOrder(Action<string> log)
    {
        var oldOrder = V["order"];
        var oldRow = RowOrd.ToList();
        V["order"] = OrderModes[1];
        _ordEdit = true;
        _ordSel = -1;
        Render();
        Application.DoEvents();
        var before = OrdList();
        if (before.Count < 3 || !_ocells.TryGetValue("ord:0", out var r0) || !_ocells.TryGetValue("ord:2", out var r2))
            log($"한 줄 순서 시험 건너뜀 (키에 놓인 스킬 {before.Count}개)");
        else
        {
            var from = new Point(r0.X + r0.Width / 2, r0.Y + r0.Height / 2);
            var to = new Point(r2.X + r2.Width / 2, r2.Y + r2.Height / 2);
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0));
            OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, from.X + 12, from.Y + 4, 0));
            OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, to.X, to.Y, 0));
            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, to.X, to.Y, 0));
            Application.DoEvents();
            var after = OrdList();
            // Dragging the first cell onto the third inserts it at position 2, so the old second
            // skill becomes first and RowOrd holds every keyed skill.
            log(after.Count == before.Count && after[2] == before[0] && after[0] == before[1] && RowOrd.Count == before.Count
                ? "한 줄 순서: 끌어 놓기 됨"
                : $"오류: 한 줄 순서 끌어 놓기 실패 ({string.Join(",", before)} → {string.Join(",", after)})");
            OrdMove(before[0], int.MaxValue);
            Application.DoEvents();
            log(OrdList()[^1] == before[0] ? "한 줄 순서: 맨 뒤로 됨" : "오류: 한 줄 순서 맨 뒤로 실패");
            foreach (var h in _hots.ToList())
            {
                OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, h.R.X + h.R.Width / 2, h.R.Y + h.R.Height / 2, 0));
                Application.DoEvents();
            }
            using var shot = new Bitmap(Width, Height);
            DrawToBitmap(shot, new Rectangle(Point.Empty, Size));
        }
        V["order"] = oldOrder;
        RowOrd = oldRow;
        _ordEdit = false;
        _ordSel = -1;
        Render();
    }

    /// <summary>
    /// Drags the first skill found on a drawn key cell onto each editing key in turn and logs
    /// whether its hotkey followed.
    /// </summary>
    private void UiDragNav(Action<string> log)
    {
        int si = -1;
        for (int i = 0; i < Sk.Count && si < 0; i++)
            if (Hk(Sk[i]) != "" && _kcells.ContainsKey(Hk(Sk[i]))) si = i;
        foreach (var key in new[] { "Ins", "Home", "PgUp", "Del", "End", "PgDn" })
        {
            if (!_kcells.TryGetValue(key, out var target)) { log("오류: 자판에 " + key + " 칸이 없음"); continue; }
            if (si < 0) continue;
            if (!_kcells.TryGetValue(Hk(Sk[si]), out var src)) { log("오류: 끌 스킬의 칸(" + Hk(Sk[si]) + ")이 없음"); break; }
            var from = new Point(src.X + src.Width / 2, src.Y + src.Height / 2);
            var to = new Point(target.X + target.Width / 2, target.Y + target.Height / 2);
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0));
            OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, from.X + 12, from.Y + 4, 0));
            OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, to.X, to.Y, 0));
            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, to.X, to.Y, 0));
            Application.DoEvents();
            log(Hk(Sk[si]) == key ? "끌어 놓기 " + key + ": 됨" : $"오류: 끌어 놓기 {key} 실패 (지금 키 {Hk(Sk[si])})");
        }
        if (si < 0) log("끌어 놓기 시험 건너뜀 (키에 놓인 스킬 없음), 자판 칸은 있음");
    }

    // ── 창 이벤트 ──

    private void TickUi()
    {
        // On the game tab, a change in whether the message region is set forces a Render.
        // Everything else only needs a repaint.
        try
        {
            if (_tab == "game" && (_cfg.Region != null) != _regDrawn) { Render(); return; }
            Invalidate();
        }
        catch (Exception ex) { _bar.Log("설정창 갱신 오류: " + ex.Message); }
    }

    // 바탕은 OnPaint 에서 그림 한 장으로 그린다 (깜빡임 방지)
    protected override void OnPaintBackground(PaintEventArgs e) { }

    /// <summary>
    /// NoActivate lets the window appear without taking focus from the game.
    /// </summary>
    protected override bool ShowWithoutActivation => NoActivate || base.ShowWithoutActivation;

    /// <summary>
    /// Copies only the clip area of the background, then runs every live callback. A drag adds the
    /// target highlight and the ghost.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        if (_bg == null) return;
        // The source and destination rectangles are the same, so the bitmap maps pixel for pixel
        // onto the client area.
        g.DrawImage(_bg, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        foreach (var draw in _live) draw(g);
        var d = _drag;
        if (d != null && d.On)
        {
            var t = d.Target;
            // The trash has its own live highlight, so only key and order cells get the yellow
            // frame.
            if (t != null && t != "trash" && (_kcells.TryGetValue(t, out var r) || _ocells.TryGetValue(t, out r)))
            {
                using var pen = new Pen(Pix.Hex("#ffe08a"), Math.Max(2, S(3)));
                g.DrawRectangle(pen, r);
            }
            if (d.Ghost != null)
                g.DrawImageUnscaled(d.Ghost, d.At.X + S(8) - d.Ghost.Width / 2, d.At.Y + S(8) - d.Ghost.Height / 2);
        }
    }

    /// <summary>
    /// Scans newest first, so rectangles registered later win where hits overlap.
    /// </summary>
    private Hot? HotAt(Point p)
    {
        for (int i = _hots.Count - 1; i >= 0; i--)
            if (_hots[i].R.Contains(p)) return _hots[i];
        return null;
    }

    /// <summary>
    /// The popup closes before the press is handled. A Down that opens a new popup therefore keeps
    /// it.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        ClosePopup();
        _pressed = HotAt(e.Location);
        _pressed?.Down?.Invoke(e.Location);
    }

    /// <summary>
    /// Handles three cases in order: a skill drag, a held control with Move such as a slider, and
    /// plain hover.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (e.Button == MouseButtons.Left && _drag is { } d)
        {
            if (!d.On)
            {
                // 조금 움직여야 끌기로 본다
                if (Math.Abs(e.X - d.Start.X) + Math.Abs(e.Y - d.Start.Y) < 6 || _kcells.Count == 0 && _ocells.Count == 0) return;
                d.On = true;
                ClosePopup();
                d.Ghost = UiArt.DragGhost(Look(Sk[d.I]), K);
                Cursor = Cursors.SizeAll;
            }
            d.At = e.Location;
            d.Target = DropTarget(e.Location);
            Invalidate();
            return;
        }
        // Sliders get pointer updates while held, even outside their hit rectangle.
        if (e.Button == MouseButtons.Left && _pressed?.Move != null)
        {
            _pressed.Move(e.Location);
            return;
        }
        var h = HotAt(e.Location);
        if (h != _hover)
        {
            _hover?.Leave?.Invoke();
            _hover = h;
            h?.Enter?.Invoke();
        }
        Cursor = h?.Cur ?? Cursors.Default;
    }

    /// <summary>
    /// Ends a drag or a click. Both _drag and _pressed are cleared first, so a handler that renders
    /// cannot see stale state.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left) return;
        var d = _drag;
        _drag = null;
        var h = _pressed;
        _pressed = null;
        StopRepeat();
        if (d != null)
        {
            if (!d.On)
            {
                // Deferred with BeginInvoke so the popup opens after mouse handling ends and is
                // not closed by this event.
                if (d.Click != null) BeginInvoke(d.Click);
                return;
            }
            Cursor = Cursors.Default;
            var target = DropTarget(e.Location);
            if (target == "trash") { Place(d.I, null); return; }
            // "ord:N" becomes position N in OrdList.
            if (target != null && target.StartsWith("ord:")) { OrdMove(d.I, int.Parse(target[4..])); return; }
            if (target != null) { Place(d.I, target); return; }
            Invalidate();
            return;
        }
        // Click runs only if the release is inside the pressed hot's rectangle, so sliding off
        // cancels.
        if (h != null && h.R.Contains(e.Location)) h.Click?.Invoke();
    }

    /// <summary>
    /// Fires Leave so a raised button drops back to normal when the pointer exits the form.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover?.Leave?.Invoke();
        _hover = null;
    }

    /// <summary>
    /// KeyPreview routes keys here first, so Escape closes the popup whatever has focus.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) ClosePopup();
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Only one popup exists at a time. Coordinates are client pixels converted to screen, and
    /// picking closes the popup before running onPick.
    /// </summary>
    private void OpenPopup(int x, int y, int w, List<string> values, string? current, Action<string> onPick)
    {
        ClosePopup();
        _popup = new PopupList(this, PointToScreen(new Point(x, y)), w, values, current, v =>
        {
            ClosePopup();
            onPick(v);
        }, K);
        _popup.Show(this);
    }

    /// <summary>
    /// The field is cleared before Close, so a nested call triggered by closing finds no popup and
    /// returns.
    /// </summary>
    private void ClosePopup()
    {
        if (_popup == null) return;
        var p = _popup;
        _popup = null;
        if (!p.IsDisposed) p.Close();
    }
}
