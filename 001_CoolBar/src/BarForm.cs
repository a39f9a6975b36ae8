/*
 * The cooldown bar, the program's main window: a borderless topmost strip that draws the current
 * job's skills that have a hotkey, each with CellArt, placed by BarLayout in the order mode the
 * settings choose. It owns the Engine: a UI timer runs Eng.Tick and redraws each cell from the
 * engine's skill state (cooldown sweep and seconds left, unknown, a ready flash, buff shimmer and
 * debuff time). Log keeps the recent lines in Ring and appends them to a file in cooldown_debug.
 * It reads size, alpha, order, row_order, buff_sep, ult_sep, icon_style, buff_fx, buff_fx_off,
 * dur_off, calc_on and panel_read from the settings tree, can be dragged anywhere, keeps its place
 * under "pos" in config.json, and closes from its own right-click menu.
 */
using System.Text.Json.Nodes;
using Misazo;
using Misazo.App.CoolBar;
using Misazo.Art;

/// <summary>쿨타임 바 (프로그램의 주 창)</summary>
internal sealed class BarForm : Form
{
    private readonly Settings _cfg;
    public readonly Engine Eng;
    /// <summary>cooldown_debug (바 옆): 기록 파일과 저장한 화면</summary>
    public static readonly string DebugDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cooldown_debug");
    private readonly List<(DateTime, string)> _ring = new();
    /// <summary>최근 기록 (오래된 것부터, 읽을 때마다 복사본)</summary>
    public List<(DateTime, string)> Ring { get { lock (_ring) return [.. _ring]; } }
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 50 };
    /// <summary>설정의 스킬 목록 (Cell 항목의 Idx 가 이 자리를 가리킨다)</summary>
    private List<JsonObject> _sk = new();
    private Blk _lay = Blk.Empty();
    /// <summary>칸 그림 캐시 (스킬 자리·크기·준비·쿨 단계·용 단계, 글자) — 설정이 바뀌면 비운다</summary>
    private readonly Dictionary<(int, int, bool, int, int), Bitmap> _cells = new();
    private readonly Dictionary<(string, int, Color), Bitmap?> _texts = new();
    private Point? _grab;            // 끌기 시작한 점 (창 기준)
    private readonly Dictionary<int, double> _readyT = new();   // 쿨이 끝난 시각 (한 번 반짝임)
    private readonly HashSet<int> _cooling = new();
    private HashSet<string> _fxOff = new(), _durOff = new();
    private bool _fx = true;

    public BarForm(Settings cfg)
    {
        _cfg = cfg;
        Text = "쿨타임 바";
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        DoubleBuffered = true;
        BackColor = CellArt.Bg;
        try { Icon = Icon.FromHandle(CellArt.FromB64(CellArt.AppIconB64).GetHicon()); } catch { }
        var menu = new ContextMenuStrip();
        menu.Items.Add("닫기", null, (_, _) => Close());
        ContextMenuStrip = menu;
        Eng = new Engine(cfg)
        {
            Save = () => { lock (_cfg) try { _cfg.SaveFile(); } catch (Exception e) { Log("설정 저장 실패: " + e.Message); } },
            DbgOut = Log,
        };
        if (cfg.LoadError != null) Log($"설정 파일을 못 읽음: {cfg.LoadError} (복사본: {cfg.BadCopy ?? "없음"})");
        Relayout();
        _tick.Tick += (_, _) => { Eng.Tick(); Invalidate(); };
        _tick.Start();
        FormClosed += (_, _) => _tick.Stop();
        // 저장된 자리, 없으면 주 화면 위쪽 가운데
        var scr = Screen.PrimaryScreen.WorkingArea;
        Location = _cfg.Raw["pos"] is JsonArray { Count: 2 } p
            ? new Point((int)Settings.Num(p[0]), (int)Settings.Num(p[1]))
            : new Point(scr.X + (scr.Width - Width) / 2, scr.Y + 40);
    }

    /// <summary>스킬 그림 재료 (색은 "c" 세 숫자, 없으면 회색)</summary>
    private static SkillLook Look(JsonObject o)
    {
        var n = o["n"]?.GetValue<string>() ?? "";
        var c = Color.FromArgb(90, 90, 90);
        if (o["c"] is JsonArray ca && ca.Count == 3)
            c = Color.FromArgb((int)Settings.Num(ca[0]), (int)Settings.Num(ca[1]), (int)Settings.Num(ca[2]));
        return new(n, o["g"]?.GetValue<string>() ?? (n.Length > 0 ? n[..1] : ""), c,
            o["hk"]?.GetValue<string>() ?? "", Settings.Num(o["cd"]), o["img"]?.GetValue<string>() ?? "");
    }

    /// <summary>기록 한 줄: Ring 에 시각과 함께 두고 기록 파일에 붙인다 (어느 스레드에서나)</summary>
    public void Log(string msg)
    {
        var now = DateTime.Now;
        lock (_ring)
        {
            _ring.Add((now, msg));
            if (_ring.Count > 500) _ring.RemoveAt(0);
            try
            {
                Directory.CreateDirectory(DebugDir);
                File.AppendAllText(Path.Combine(DebugDir, "cooldown_log.txt"), $"{now:HH:mm:ss.fff} {msg}\n");
            }
            catch { }
        }
    }

    /// <summary>설정을 저장하고 바뀐 값을 모두 바로 쓴다 (엔진 스킬·계산·패널, 바 모양)</summary>
    public void ApplySettings()
    {
        Eng.Save();
        Eng.ReloadSkills();
        Relayout();
    }

    /// <summary>설정 트리에서 모양(크기·투명도·순서·나눔·그림 방식·반짝임)과 엔진 스위치를 다시 읽어 배치한다</summary>
    private void Relayout()
    {
        var raw = _cfg.Raw;
        Eng.CalcOn = Settings.Bool(raw, "calc_on", true);
        Eng.PanelOn = Settings.Bool(raw, "panel_read", true);
        _fx = Settings.Bool(raw, "buff_fx", true);
        _fxOff = (raw["buff_fx_off"] as JsonArray)?.Select(x => x?.GetValue<string>() ?? "").ToHashSet() ?? new();
        _durOff = (raw["dur_off"] as JsonArray)?.Select(x => x?.GetValue<string>() ?? "").ToHashSet() ?? new();
        _sk = (raw["skills"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        CellArt.PixelStyle = (raw["icon_style"]?.GetValue<string>() ?? "pixel") == "pixel";
        int z = Math.Max(24, (int)Settings.Num(raw["size"], 60));
        var rowOrd = (raw["row_order"] as JsonObject)?[_cfg.Job] is JsonArray a
            ? a.Select(x => x?.GetValue<string>() ?? "").ToList() : new List<string>();
        var buffs = new Rules(_cfg.Job).Buff.Keys.ToHashSet();
        _lay = BarLayout.Build(_sk.Select(o => { var l = Look(o); return (l.N, l.Cd, l.Hk); }).ToList(),
            raw["order"]?.GetValue<string>() ?? "", rowOrd, z,
            Settings.Bool(raw, "buff_sep", true), Settings.Bool(raw, "ult_sep", true), buffs);
        foreach (var b in _cells.Values) b.Dispose();
        _cells.Clear();
        _readyT.Clear(); _cooling.Clear();
        ClientSize = new Size(Math.Max(z, _lay.W), Math.Max(z / 2, _lay.H));
        Opacity = Math.Clamp(Settings.Num(raw["alpha"], 0.95), 0.2, 1.0);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        foreach (var it in _lay.Items)
        {
            if (it.Kind == ItemKind.Cell) DrawCell(g, it.Idx, it.R);
            else if (it.Kind == ItemKind.Tag)
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                Pix.Outlined(g, it.R.X + it.R.Width / 2.0, it.R.Y + it.R.Height / 2.0, "버프", it.R.Height * 0.8, CellArt.GoldL, Color.Black, 1);
            }
        }
    }

    /// <summary>
    /// One skill cell from the engine's state: cooling shows the sweep and the seconds left, Unk a
    /// grey cell with '?', a cell that just came ready flashes once, a running buff shimmers and a
    /// running debuff shows its time left at the top.
    /// </summary>
    private void DrawCell(Graphics g, int i, Rectangle r)
    {
        double now = Eng.Now();
        var look = Look(_sk[i]);
        var sk = i < Eng.Skills.Count && Eng.Skills[i].N == look.N ? Eng.Skills[i] : null;
        bool unk = sk?.Unk == true, cool = sk != null && (unk || sk.Until > now);
        int z = r.Width;
        // 쿨 단계: 남은 비율만큼 어둡게 (1..CdSteps), 모르면 -1 (처음부터 회색)
        int step = cool && !unk ? Math.Clamp((int)Math.Ceiling((sk!.Until - now) / Math.Max(1.0, sk.Cd) * CellArt.CdSteps), 1, CellArt.CdSteps) : -1;
        int dp = !cool && CellArt.IsUlt(look.N, look.Cd) ? (int)(now * 12) % CellArt.DragonSteps : 0;
        var key = (i, z, !cool, step, dp);
        if (!_cells.TryGetValue(key, out var bmp)) _cells[key] = bmp = CellArt.Render(look, z, !cool, false, dp, step);
        Bitmap? over = null;
        if (cool) { _cooling.Add(i); _readyT.Remove(i); }
        else if (_cooling.Remove(i)) _readyT[i] = now;
        if (_readyT.TryGetValue(i, out var rt))
        {
            int gs = (int)((now - rt) / CellArt.GlowSec * (CellArt.GlowSteps - 1));
            if (gs < CellArt.GlowSteps) over = CellArt.ReadyGlow(bmp, gs, CellArt.TierColor(look.Cd));
            else _readyT.Remove(i);
        }
        else if (sk != null && sk.BuffUntil > now && _fx && !_fxOff.Contains(look.N))
            over = CellArt.BuffShimmer(bmp, (int)(now % CellArt.BuffSec / CellArt.BuffSec * CellArt.BuffSteps), ShimmerColor(look.C));
        g.DrawImage(over ?? bmp, r);
        over?.Dispose();
        if (cool) CountAt(g, unk ? "?" : $"{Math.Ceiling(sk!.Until - now):0}", z * 0.3, Color.White, r, 0.45);
        if (sk != null && sk.DebuffUntil > now && !_durOff.Contains(look.N))
            CountAt(g, $"{Math.Ceiling(sk.DebuffUntil - now):0}", z * 0.18, Color.FromArgb(255, 170, 90), r, 0.15);
    }

    /// <summary>칸 위에 글자 (cy: 칸 높이 비율 위치)</summary>
    private void CountAt(Graphics g, string t, double fs, Color col, Rectangle r, double cy)
    {
        var key = (t, (int)fs, col);
        if (!_texts.TryGetValue(key, out var b)) _texts[key] = b = CellArt.CountText(t, (int)fs, col, r.Width);
        if (b != null) g.DrawImage(b, r.X + (r.Width - b.Width) / 2, r.Y + (int)(r.Height * cy) - b.Height / 2 + r.Height / 10);
    }

    /// <summary>버프 반짝임 색: 스킬 색에 가장 가까운 것</summary>
    private static string ShimmerColor(Color c) =>
        CellArt.GlowFill.OrderBy(kv => Math.Abs(kv.Value.R - c.R) + Math.Abs(kv.Value.G - c.G) + Math.Abs(kv.Value.B - c.B)).First().Key;

    // ── 끌어서 옮기기 ──

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) _grab = e.Location;
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_grab is { } p) Location = new Point(Left + e.X - p.X, Top + e.Y - p.Y);
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (_grab != null && e.Button == MouseButtons.Left)
        {
            _grab = null;
            _cfg.Raw["pos"] = new JsonArray(Left, Top);
            try { _cfg.SaveFile(); } catch { }
        }
        base.OnMouseUp(e);
    }
}
