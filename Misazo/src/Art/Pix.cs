/*
 * Wraps GDI+ for the app's art pipeline. Helpers create 32bpp ARGB bitmaps and configured Graphics
 * surfaces, and several routines lock bitmap bits to edit the B, G and R bytes directly while
 * leaving alpha alone. Rounded-rectangle paths feed the stroke and fill helpers, which treat end
 * coordinates as inclusive pixels. Font lookups share one lock and a family cache, and the bundled
 * UI font is loaded lazily from an embedded resource into both a private collection and GDI.
 * Mottle builds a seeded noise field, and Img holds unpadded BGRA rows copied to and from bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;

namespace Misazo.Art;

/// <summary>
/// Pixel-level primitives: bitmaps, blends, sharpening, rounded rectangles,
/// fonts, outlined text and noise fields.
/// </summary>
public static partial class Pix
{
    /// <summary>
    /// The channels are passed by ref in locked-memory byte order (B, G, R, A), so a callback
    /// rewrites a pixel in place rather than returning a new value.
    /// </summary>
    public delegate void PixFn(ref byte b, ref byte g, ref byte r, ref byte a);

    /// <summary>32-bit ARGB bitmap, optionally cleared to a fill colour.</summary>
    public static Bitmap New(int w, int h, Color? fill = null)
    {
        // Sizes below 1 are raised to 1, because GDI+ rejects zero-sized bitmaps.
        var b = new Bitmap(Math.Max(1, w), Math.Max(1, h), PixelFormat.Format32bppArgb);
        if (fill is { } f)
        {
            using var g = Graphics.FromImage(b);
            g.Clear(f);
        }
        return b;
    }

    /// <summary>Graphics surface with high-quality settings (anti-aliased vectors
    /// unless <paramref name="aa"/> is false). Caller owns disposal.</summary>
    public static Graphics G(Bitmap b, bool aa = true)
    {
        var g = Graphics.FromImage(b);
        g.SmoothingMode = aa ? SmoothingMode.AntiAlias : SmoothingMode.None;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.CompositingQuality = CompositingQuality.HighQuality;
        return g;
    }

    public static Bitmap Resize(Bitmap src, int w, int h, bool nearest = false)
    {
        var dst = New(w, h);
        using var g = Graphics.FromImage(dst);
        // SourceCopy writes the resampled pixels, alpha included, straight into the transparent
        // target instead of blending over it.
        g.CompositingMode = CompositingMode.SourceCopy;
        g.InterpolationMode = nearest ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = nearest ? PixelOffsetMode.Half : PixelOffsetMode.HighQuality;
        using var ia = new ImageAttributes();
        // Flip-tiling makes bicubic samples taken past the source border mirror real edge pixels,
        // so the edges are not darkened by transparent padding.
        ia.SetWrapMode(WrapMode.TileFlipXY);
        g.DrawImage(src, new Rectangle(0, 0, w, h), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, ia);
        return dst;
    }

    /// <summary>Per-pixel brightness scale of a copy of <paramref name="src"/>.</summary>
    public static Bitmap Scale(Bitmap src, double k)
    {
        var dst = (Bitmap)src.Clone();
        Each(dst, (ref byte b, ref byte g, ref byte r, ref byte _) =>
        {
            // The result is truncated, not rounded, and held at 255. For example, k = 0.5 turns 201
            // into 100. Alpha is ignored through the discarded fourth parameter.
            b = (byte)Math.Min(255, (int)(b * k));
            g = (byte)Math.Min(255, (int)(g * k));
            r = (byte)Math.Min(255, (int)(r * k));
        });
        return dst;
    }

    /// <summary>Screen blend: dst = 255 - (255-dst)*(255-src)/255.</summary>
    public static unsafe void Screen(Bitmap dst, Bitmap src)
    {
        var rect = new Rectangle(0, 0, dst.Width, dst.Height);
        // Both bitmaps are locked over dst's rectangle, so src must be at least as large as dst.
        var d = dst.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        var s = src.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (int y = 0; y < rect.Height; y++)
            {
                byte* dp = (byte*)d.Scan0 + y * d.Stride, sp = (byte*)s.Scan0 + y * s.Stride;
                for (int x = 0; x < rect.Width; x++, dp += 4, sp += 4)
                    for (int ch = 0; ch < 3; ch++) // A (4th byte) is left untouched
                        dp[ch] = (byte)(255 - (255 - dp[ch]) * (255 - sp[ch]) / 255);
            }
        }
        finally
        {
            dst.UnlockBits(d);
            src.UnlockBits(s);
        }
    }

    /// <summary>Unsharp mask over B/G/R (channels 0-2); A untouched. Gaussian blur
    /// sigma=<paramref name="radius"/>, then where |orig-blur|>=threshold add the
    /// delta scaled by percent/100.</summary>
    public static unsafe void Unsharp(Bitmap bmp, double radius, int percent, int threshold)
    {
        int w = bmp.Width, h = bmp.Height;
        // The kernel spans about 2.5 sigma on each side. For example, radius 1 gives k = 3, which
        // is 7 taps.
        int k = Math.Max(1, (int)Math.Ceiling(radius * 2.5));
        var kw = new double[2 * k + 1];
        double ksum = 0;
        for (int i = -k; i <= k; i++) ksum += kw[i + k] = Math.Exp(-i * i / (2.0 * radius * radius));
        // The weights are normalised to sum to 1, so a flat area blurs to its own value and is not
        // sharpened.
        for (int i = 0; i < kw.Length; i++) kw[i] /= ksum;

        var d = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            // A packed copy of the original is needed because the locked buffer is overwritten
            // during the vertical pass.
            var orig = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                Marshal.Copy(d.Scan0 + y * d.Stride, orig, y * w * 4, w * 4);

            // Horizontal pass of the separable blur. Results stay as doubles in tmp, so no
            // rounding happens between the passes. Clamping the column index repeats the edge
            // pixels.
            var tmp = new double[w * h * 3];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    for (int ch = 0; ch < 3; ch++)
                    {
                        double a = 0;
                        for (int i = -k; i <= k; i++)
                            a += kw[i + k] * orig[(y * w + Math.Clamp(x + i, 0, w - 1)) * 4 + ch];
                        tmp[(y * w + x) * 3 + ch] = a;
                    }

            for (int y = 0; y < h; y++)
            {
                byte* dr = (byte*)d.Scan0 + y * d.Stride;
                for (int x = 0; x < w; x++, dr += 4)
                    for (int ch = 0; ch < 3; ch++) // channels: 0=B,1=G,2=R
                    {
                        // The vertical pass is done on the fly from tmp. tmp was built wholly from
                        // orig, so the writes below never feed back into the blur.
                        double bl = 0;
                        for (int i = -k; i <= k; i++)
                            bl += kw[i + k] * tmp[(Math.Clamp(y + i, 0, h - 1) * w + x) * 3 + ch];
                        // This channel has not been written yet, so it still holds the original
                        // value.
                        int orv = dr[ch];
                        int diff = orv - (int)Math.Round(bl);
                        if (Math.Abs(diff) >= threshold)
                            dr[ch] = (byte)Math.Clamp(orv + diff * percent / 100, 0, 255);
                    }
            }
        }
        finally
        {
            bmp.UnlockBits(d);
        }
    }

    public static GraphicsPath RR(float x0, float y0, float x1, float y1, float r)
    {
        var p = new GraphicsPath();
        float w = x1 - x0, h = y1 - y0;
        // The radius is capped at half the shorter side, so the arcs never overlap. For example, a
        // 10×4 box with r = 5 uses r = 2. The 0.01 floor keeps AddArc from getting a zero-sized
        // rectangle.
        r = Math.Max(0.01f, Math.Min(r, Math.Min(w, h) / 2));
        float d = 2 * r;
        // The four corner arcs go clockwise from the top-left. GraphicsPath joins them with
        // straight edges.
        p.AddArc(x0, y0, d, d, 180, 90); p.AddArc(x1 - d, y0, d, d, 270, 90);
        p.AddArc(x1 - d, y1 - d, d, d, 0, 90); p.AddArc(x0, y1 - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }

    public static void StrokeRR(Graphics g, double x0, double y0, double x1, double y1, double r, Color c, double width = 1)
    {
        float o = (float)width / 2;
        // The end coordinates are inclusive pixels, hence the +1. The path is inset by half the
        // pen width so the stroke stays inside the box. For example, width 2 on 0..9 puts the path
        // at 1..9, and the stroke covers 0..10. The radius shrinks by the same inset, down to a
        // floor of 0.5.
        using var p = RR((float)x0 + o, (float)y0 + o, (float)x1 + 1 - o, (float)y1 + 1 - o, (float)Math.Max(0.5, r - o));
        using var pen = new Pen(c, (float)width);
        g.DrawPath(pen, p);
    }

    public static void FillRR(Graphics g, double x0, double y0, double x1, double y1, double r, Color c)
    {
        // The +1 makes x1 and y1 inclusive, so a box from 0 to 9 fills 10 pixels.
        using var p = RR((float)x0, (float)y0, (float)x1 + 1, (float)y1 + 1, (float)r);
        using var br = new SolidBrush(c);
        g.FillPath(br, p);
    }

    // ---------- fonts (family cache) ----------
    private static readonly Dictionary<(string, bool), FontFamily> _fam = new();

    /// <summary>
    /// The cache is keyed by name. A name that fails to load is stored as the generic sans-serif
    /// family, so the failure is not retried. The lock is shared with UiFonts.
    /// </summary>
    public static FontFamily Family(string name)
    {
        lock (_fam)
        {
            if (!_fam.TryGetValue((name, false), out var f))
            {
                try { f = new FontFamily(name); } catch { f = FontFamily.GenericSansSerif; }
                _fam[(name, false)] = f;
            }
            return f;
        }
    }

    // ---- bundled UI font: Noto Sans KR ----
    private static PrivateFontCollection _uiFonts;
    /// <summary>
    /// The same buffer is registered with both GDI+ and GDI, which read the font from it.
    /// </summary>
    private static IntPtr _uiMem;            // bundled font memory (must outlive the collection, so never freed)
    public const FontStyle GameStyle = FontStyle.Bold;

    [DllImport("gdi32.dll")]
    private static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, out uint pcFonts);

    /// <summary>
    /// Any weight other than "bold" or "reg" selects this family name, and because the field is
    /// public and mutable it can be changed.
    /// </summary>
    public static string UiLightName = "Noto Sans KR Medium";

    /// <summary>Bundled Noto Sans KR variable collection (null if the resource is missing);
    /// kept alive for the process and also loaded into GDI via AddFontMemResourceEx.</summary>
    private static PrivateFontCollection UiFonts()
    {
        lock (_fam)
        {
            // Only a loaded collection is cached. A missing resource or a failed load returns null
            // and is tried again on the next call.
            if (_uiFonts is not null) return _uiFonts;
            try
            {
                using var s = typeof(Pix).Assembly.GetManifestResourceStream("NotoSansKR-VF.ttf");
                if (s is null) return null;
                var data = new byte[s.Length];
                s.ReadExactly(data);
                _uiMem = Marshal.AllocCoTaskMem(data.Length);
                Marshal.Copy(data, 0, _uiMem, data.Length);
                var pfc = new PrivateFontCollection();
                pfc.AddMemoryFont(_uiMem, data.Length);
                // The font is also registered with GDI, so text drawn through GDI can find the
                // family by name.
                AddFontMemResourceEx(_uiMem, (uint)data.Length, IntPtr.Zero, out _);
                _uiFonts = pfc;
            }
            catch { _uiFonts = null; }
            return _uiFonts;
        }
    }
    // font family + style per usage weight ("bold", "reg", otherwise light);
    // falls back to Malgun Gothic when the bundled family is unavailable
    public static (FontFamily, FontStyle) Ui(string weight)
    {
        var c = UiFonts();
        // If the chosen name is absent from the collection, or the collection is null, the system
        // fallback family is used with the same style choice.
        string name = weight == "bold" ? "Noto Sans KR" : weight == "reg" ? "Noto Sans KR Medium" : UiLightName;
        var f = c?.Families.FirstOrDefault(x => x.Name == name);
        return (f ?? Family("Malgun Gothic"), weight == "bold" ? FontStyle.Bold : FontStyle.Regular);
    }

    /// <summary>Family name of the UI font (bundled or fallback).</summary>
    public static string UiFamilyName => UiFonts() is null ? "Malgun Gothic" : "Noto Sans KR";

    /// <summary>Display family (Malgun Gothic).</summary>
    public static FontFamily GameFamily => Family("Malgun Gothic");

    /// <summary>Typographic width of s at px pixels (defaults to the display family).</summary>
    public static float TextLen(string s, double px, FontFamily fam = null, FontStyle st = GameStyle)
    {
        // The 1×1 bitmap exists only to supply a Graphics surface for measuring.
        // GenericTypographic drops GDI+ padding, so the width matches what Outlined draws with the
        // same format.
        fam ??= GameFamily;
        using var f = new Font(fam, (float)px, st, GraphicsUnit.Pixel);
        using var bm = new Bitmap(1, 1);
        using var gg = Graphics.FromImage(bm);
        gg.TextRenderingHint = TextRenderingHint.AntiAlias;
        return gg.MeasureString(s, f, PointF.Empty, StringFormat.GenericTypographic).Width;
    }

    public static void Outlined(Graphics g, double cx, double cy, string s, double px, Color fill, Color stroke, double sw, FontFamily fam = null, FontStyle st = GameStyle)
    {
        fam ??= GameFamily;
        float w = TextLen(s, px, fam, st);
        int asc = fam.GetCellAscent(st), dsc = fam.GetCellDescent(st), em = fam.GetEmHeight(st);
        // The text's cell height is centred on cy by scaling the design units to pixels. For
        // example, px 20 with ascent plus descent equal to 1.2 em gives a 24px cell, so top = cy -
        // 12.
        double top = cy - (asc + (double)dsc) * px / em / 2;
        using var path = new GraphicsPath();
        path.AddString(s, fam, (int)st, (float)px, new PointF((float)(cx - w / 2), (float)top), StringFormat.GenericTypographic);
        if (sw > 0)
        {
            // The pen is twice sw because the stroke is centred on the outline and the fill drawn
            // afterwards covers the inner half, which leaves sw visible outside. Round joins avoid
            // spikes at sharp glyph corners.
            using var pen = new Pen(stroke, (float)(sw * 2)) { LineJoin = LineJoin.Round };
            g.DrawPath(pen, path);
        }
        using var br = new SolidBrush(fill);
        g.FillPath(br, path);
    }

    /// <summary>Mottling field: four octaves of Gaussian value noise on coarse-to-fine
    /// grids, smoothstep-interpolated (the 1px octave is not interpolated), centred
    /// on 128 and clamped to 0..255.</summary>
    public static double[,] Mottle(int w, int h, double amp, int seed)
    {
        // Smoothstep easing (3t² - 2t³) gives flat slopes at the grid points, which hides the cell
        // seams.
        static double Smooth(double t) => t * t * (3 - 2 * t);
        // All octaves draw from one seeded generator in a fixed order. The same seed and size
        // always give the same field, but changing the octave table shifts every later value.
        var rnd = new Random(seed);
        var field = new double[h, w];
        var octaves = new (int cell, double mul, double ampk)[]
        {
            (90, 70, 0.55),   // coarse
            (26, 60, 0.38),   // medium
            (7, 45, 0.25),    // fine
            (1, 30, 0.16),    // pixel
        };
        foreach (var (cell, mul, ampk) in octaves)
        {
            // Each grid has at least two points per axis. For example, w = 200 gives widths 2, 7,
            // 28 and 200 for cells 90, 26, 7 and 1.
            int gw = Math.Max(2, w / cell), gh = Math.Max(2, h / cell);
            var grid = new double[gh, gw];
            for (int j = 0; j < gh; j++)
                for (int k = 0; k < gw; k++)
                {
                    // Box–Muller transform. u1 lies in (0, 1], so Log never sees zero. The result
                    // is a normal value whose standard deviation is mul × ampk × amp, for example
                    // 70 × 0.55 = 38.5 × amp for the coarse octave.
                    double u1 = 1 - rnd.NextDouble(), u2 = rnd.NextDouble();
                    grid[j, k] = Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2) * mul * ampk * amp;
                }
            double G(int yy, int xx) => grid[Math.Clamp(yy, 0, gh - 1), Math.Clamp(xx, 0, gw - 1)];
            for (int yy = 0; yy < h; yy++)
                for (int xx = 0; xx < w; xx++)
                {
                    if (cell == 1) // pixel octave is constant over each 1px cell
                    {
                        field[yy, xx] += grid[Math.Min(yy, gh - 1), Math.Min(xx, gw - 1)];
                        continue;
                    }
                    // Pixel centres are mapped onto grid-point centres. Near the borders fx goes
                    // below 0 or past the last point, and G clamps those indices to the edge
                    // values.
                    double fx = (xx + 0.5) * gw / w - 0.5, fy = (yy + 0.5) * gh / h - 0.5;
                    int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
                    double tx = fx - x0, ty = fy - y0;
                    tx = Smooth(tx); ty = Smooth(ty);
                    field[yy, xx] += (G(y0, x0) * (1 - tx) + G(y0, x0 + 1) * tx) * (1 - ty)
                                   + (G(y0 + 1, x0) * (1 - tx) + G(y0 + 1, x0 + 1) * tx) * ty;
                }
        }
        for (int yy = 0; yy < h; yy++)
            for (int xx = 0; xx < w; xx++)
                field[yy, xx] = Math.Clamp(128 + field[yy, xx], 0, 255);
        return field;
    }

    /// <summary>
    /// Scales and offsets R, G and B, clamping each to 0..255. For example, R 200 with k 0.5 and
    /// add 10 gives 110. The result is opaque because the input alpha is dropped.
    /// </summary>
    public static Color Sc(Color c, double k, double add = 0) => Color.FromArgb(Math.Clamp((int)(c.R * k + add), 0, 255), Math.Clamp((int)(c.G * k + add), 0, 255), Math.Clamp((int)(c.B * k + add), 0, 255));
    /// <summary>
    /// Expects at least six hex digits after an optional '#'. Only the first six are read, as R, G
    /// and B, and the colour is opaque.
    /// </summary>
    public static Color Hex(string s) { s = s.TrimStart('#'); return Color.FromArgb(Convert.ToInt32(s[..2], 16), Convert.ToInt32(s[2..4], 16), Convert.ToInt32(s[4..6], 16)); }
    /// <summary>
    /// Keeps the RGB values and replaces alpha, clamped to 0..255.
    /// </summary>
    public static Color A(Color c, int a) => Color.FromArgb(Math.Clamp(a, 0, 255), c.R, c.G, c.B);
}

/// <summary>Raw 32bpp ARGB pixel buffer: BGRA byte order (x*4: B,G,R,A)</summary>
public sealed class Img
{
    public readonly int W, H;
    /// <summary>
    /// Rows are packed with no stride padding, so pixel (x, y) starts at (y*W + x)*4.
    /// </summary>
    public readonly byte[] P; // BGRA

    public Img(int w, int h) { W = Math.Max(1, w); H = Math.Max(1, h); P = new byte[W * H * 4]; }

    public static Img From(Bitmap b)
    {
        var i = new Img(b.Width, b.Height);
        var d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        // The copy runs row by row, because the bitmap stride can exceed W*4 while P is tightly
        // packed.
        for (int y = 0; y < b.Height; y++) Marshal.Copy(d.Scan0 + y * d.Stride, i.P, y * i.W * 4, i.W * 4);
        b.UnlockBits(d);
        return i;
    }

    public Bitmap ToBitmap()
    {
        var b = new Bitmap(W, H, PixelFormat.Format32bppArgb);
        var d = b.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        // Each packed row is written at the new bitmap's stride offset.
        for (int y = 0; y < H; y++) Marshal.Copy(P, y * W * 4, d.Scan0 + y * d.Stride, W * 4);
        b.UnlockBits(d);
        return b;
    }
}
