/*
 * The cooldown bar, the program's main window: a borderless topmost strip that draws the current
 * job's skills that have a hotkey, each with CellArt, placed by BarLayout in the order mode the
 * settings choose. It reads size, alpha, order, row_order, buff_sep, ult_sep and icon_style from
 * the settings tree, can be dragged anywhere, keeps its place under "pos" in config.json, and
 * closes from its own right-click menu.
 */
using System.Text.Json.Nodes;
using Misazo;
using Misazo.App.CoolBar;
using Misazo.Art;

/// <summary>쿨타임 바 (프로그램의 주 창)</summary>
internal sealed class BarForm : Form
{
    private readonly Settings _cfg;
    /// <summary>설정의 스킬 목록 (Cell 항목의 Idx 가 이 자리를 가리킨다)</summary>
    private List<JsonObject> _sk = new();
    private Blk _lay = Blk.Empty();
    /// <summary>칸 그림 캐시 (스킬 자리·크기) — 설정이 바뀌면 비운다</summary>
    private readonly Dictionary<(int, int), Bitmap> _cells = new();
    private Point? _grab;            // 끌기 시작한 점 (창 기준)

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
        ApplyLook();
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

    /// <summary>설정 트리에서 모양(크기·투명도·순서·나눔·그림 방식)을 다시 읽어 배치한다</summary>
    private void ApplyLook()
    {
        var raw = _cfg.Raw;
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
        ClientSize = new Size(Math.Max(z, _lay.W), Math.Max(z / 2, _lay.H));
        Opacity = Math.Clamp(Settings.Num(raw["alpha"], 0.95), 0.2, 1.0);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        foreach (var it in _lay.Items)
        {
            if (it.Kind == ItemKind.Cell)
            {
                var key = (it.Idx, it.R.Width);
                if (!_cells.TryGetValue(key, out var bmp)) _cells[key] = bmp = CellArt.Render(Look(_sk[it.Idx]), it.R.Width, true);
                g.DrawImage(bmp, it.R);
            }
            else if (it.Kind == ItemKind.Tag)
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                Pix.Outlined(g, it.R.X + it.R.Width / 2.0, it.R.Y + it.R.Height / 2.0, "버프", it.R.Height * 0.8, CellArt.GoldL, Color.Black, 1);
            }
        }
    }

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
