/*
 * Builds and caches the game's procedural interface bitmaps. Each public builder turns its
 * parameters into a string key and goes through Memo, so a repeat call returns the same shared
 * Bitmap; anything that paints on a result must Clone it first, as PlaqueText and DragGhost do.
 * Noisy surfaces come from Pix.Mottle grids mapped through Colorize, and edge burns and vignettes
 * come from erf-blurred 1-D weight profiles. Small shapes are drawn at two to four times size and
 * shrunk with Pix.Resize for smooth edges. Frame, wood and scroll artwork is read once from the
 * embedded ui_frame.json, and Text places strings using font cell metrics.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Misazo.Art {
    /// <summary>
    /// 절차 생성 UI 그림 모음.
    ///   · Parchment  : 얼룩 질감 + 가장자리 불탄 자국
    ///   · FretBg     : 창살 문양 + 가장자리 어둡게
    ///   · Carved/WoodText/RBox : 조각 프레임·나무 표지판·둥근 상자
    /// </summary>
    public static class UiArt {
        // ---------------- 공통 양식 ----------------
        public static readonly Color Gold  = CellArt.Gold;
        public static readonly Color GoldL = CellArt.GoldL;
        public static readonly Color GoldD = CellArt.GoldD;
        public static readonly Color Brz   = CellArt.Brz;

        /// <summary>false 면 텍스트를 항상 경로(안티앨리어스)로 그림.</summary>
        public static bool SharpText = true;

        // ---------------- 메모 캐시 ----------------
        static readonly Dictionary<string, Bitmap> _memo = new Dictionary<string, Bitmap>();
        /// <summary>
        /// Incremented each time a noise surface is generated, so two cached panels of equal size
        /// get different patterns, and an entry rebuilt after the cache is cleared also gets a new
        /// one. Every increment in this class happens inside a Memo builder, so it runs under
        /// Memo's lock.
        /// </summary>
        static int _seed = 1;   // 장식 결정론 시드(매 배경 다른 문양)
        /// <summary>
        /// Returns the cached bitmap for key, or builds it with make and stores it. The lock is
        /// re-entrant, so make may call Memo itself, as PlaqueText does through Carved. When the
        /// cache already holds more than 1200 entries, the next miss disposes every cached bitmap
        /// and empties the dictionary, so a bitmap fetched earlier must not be kept across later
        /// calls.
        /// </summary>
        static Bitmap Memo(string key, Func<Bitmap> make) {
            lock (_memo) {
                if (_memo.TryGetValue(key, out var b)) return b;
                if (_memo.Count > 1200) { foreach (var q in _memo.Values) q.Dispose(); _memo.Clear(); }
                return _memo[key] = make();
            }
        }
        /// <summary>
        /// Lowercase hex of the packed ARGB value, used only inside cache keys; opaque white gives
        /// ffffffff.
        /// </summary>
        static string C(Color c) { return c.ToArgb().ToString("x"); }

        /// <summary>탄 색: R=r·k, G=g·k·0.9, B=b·k·0.75.</summary>
        public static Color Burnt(Color c, double k) {
            // Each product is truncated, e.g. (200,150,100) with k 0.5 gives (100,67,37). k must
            // keep every channel within 0–255 for FromArgb; every call here uses k below 1.
            return Color.FromArgb(
                (int)(c.R * k), (int)(c.G * k * 0.9), (int)(c.B * k * 0.75)
            );
        }
        /// <summary>
        /// Per-channel linear blend with an opaque result: Mix((0,0,0),(200,100,50),0.5) gives
        /// (100,50,25). t must stay within 0–1 for the channels to stay within byte range.
        /// </summary>
        public static Color Mix(Color a, Color b, double t) {
            return Color.FromArgb(
                (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }
        /// <summary>분할 LUT. mid 가 있으면 v<127 → lo→mid, v>=127 → mid→hi.</summary>
        static Color Colorize(double v, Color lo, Color hi, Color? mid) {
            // Without mid, the whole 0–255 scale runs straight from lo to hi.
            if (mid == null) return Mix(lo, hi, v / 255.0);
            Color m = mid.Value;
            // Two ramps meet at 127: v 63.5 lands halfway from lo to mid, and v 191 gives
            // (191−127)/128 = 0.5, halfway from mid to hi.
            if (v < 127.0) return Mix(lo, m, v / 127.0);
            return Mix(m, hi, (v - 127.0) / 128.0);
        }
        /// <summary>
        /// Maps a noise grid indexed [y, x] to an opaque image. Each pixel's bytes are written as
        /// B, G, R, A at offset (y·width + x)·4, the layout the other per-pixel loops in this class
        /// also use.
        /// </summary>
        static Img Colorized(double[,] g, Color lo, Color hi, Color? mid = null) {
            int hh = g.GetLength(0), ww = g.GetLength(1);
            var b = new Img(ww, hh);
            for (int y = 0; y < hh; y++)
                for (int x = 0; x < ww; x++) {
                    Color col = Colorize(g[y, x], lo, hi, mid);
                    int i = (y * ww + x) * 4;
                    b.P[i] = col.B; b.P[i + 1] = col.G; b.P[i + 2] = col.R; b.P[i + 3] = 255;
                }
            return b;
        }

        // Abramowitz–Stegun erf 근사
        static double Erf(double x) {
            // The polynomial is evaluated on |x| and the sign is restored at the end, because erf
            // is odd; the result approaches ±1 as |x| grows.
            double a = 1.0 / (1.0 + 0.3275911 * Math.Abs(x));
            double y = 1.0 - (((((1.061405429 * a - 1.453152027) * a + 1.421413741) * a
                                 - 0.284496736) * a + 0.254829592) * a) * Math.Exp(-x * x);
            return x >= 0 ? y : -y;
        }
        /// <summary>1-D 가장자리 근사: sigma>0 → erf 차(가우시안 번짐), 아니면 0/1 사각.</summary>
        static double[] Edge1D(int n, int e, double sigma) {
            var o = new double[n];
            // The box runs from e−0.5 to n−1−e+0.5, so with sigma 0 exactly the pixels e … n−1−e
            // get weight 1. With sigma > 0, the difference of two erfs is that box blurred by a
            // Gaussian. For n 100 and e 9, the weight is about 0.5 at 8.5 and 90.5, near 1 between
            // them, and near 0 beyond.
            double lo = e - 0.5, hi = n - 1 - e + 0.5;
            for (int i = 0; i < n; i++)
                o[i] = sigma > 0
                    ? 0.5 * (Erf((i - lo) / (sigma * Math.Sqrt(2.0))) - Erf((i - hi) / (sigma * Math.Sqrt(2.0))))
                    : (i >= e && i <= n - 1 - e ? 1.0 : 0.0);
            return o;
        }
        /// <summary>양피지. burn&gt;0 이면 가장자리에 불탄 자국.</summary>
        public static Bitmap Parchment(int w, int h, Color baseC, double burn = 1.0, double amp = 1.0) {
            return Memo($"parch|{w}|{h}|{C(baseC)}|{burn}|{amp}",
                () => ParchImg(w, h, baseC, burn, amp).ToBitmap());
        }
        static Img ParchImg(int w, int h, Color baseC, double burn, double amp) {
            // Clamped to at least 1×1 so the noise grid and pixel buffer are never empty; the
            // cache key still uses the caller's values.
            w = Math.Max(1, w); h = Math.Max(1, h);
            double[,] n = Pix.Mottle(w, h, amp, _seed++);
            // The dark end is baseC burnt at 0.62, the light end is baseC moved 55% toward pale
            // cream, and baseC itself sits at the noise midpoint.
            var img = Colorized(n, Burnt(baseC, .62),
                                Mix(baseC, Color.FromArgb(255, 246, 216), .55),
                                baseC);
            if (burn > 0) {
                // Burn width is 9% of the shorter side, clamped to 2–28: a 200×120 sheet gives
                // 10.8 → 10, blurred with sigma 9.
                int k = Math.Max(2, Math.Min(28, (int)(Math.Min(w, h) * 0.09)));
                double[] wx = Edge1D(w, k, k * 0.9), wy = Edge1D(h, k, k * 0.9);
                Color lo = Burnt(baseC, .36), hi = Burnt(baseC, .74), mid = Burnt(baseC, .54);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++) {
                        // t is 1 in the interior and falls toward 1−burn as the product of the two
                        // edge profiles drops. A corner pixel with product 0.25 and burn 1 gets t
                        // 0.25, i.e. 75% burnt colour. Pixels with t ≥ 0.999 are skipped because
                        // the change would be invisible.
                        double t = 1.0 - (1.0 - wx[x] * wy[y]) * burn;
                        if (t >= 0.999) continue;
                        // The same noise value goes through a darker three-stop ramp, so the burnt
                        // rim keeps the mottle pattern instead of becoming a flat band.
                        Color col = Colorize(n[y, x], lo, hi, mid);
                        int i = (y * w + x) * 4;
                        // Only the colour bytes are blended; alpha stays at the 255 written by
                        // Colorized.
                        img.P[i]     = (byte)(img.P[i]     * t + col.B * (1 - t));
                        img.P[i + 1] = (byte)(img.P[i + 1] * t + col.G * (1 - t));
                        img.P[i + 2] = (byte)(img.P[i + 2] * t + col.R * (1 - t));
                    }
            }
            return img;
        }

        /// <summary>창살 문양 패널(가장자리 어둡게).</summary>
        public static Bitmap FretBg(int w, int h, double K, Color? baseN = null) {
            Color baseC = baseN ?? Color.FromArgb(62, 34, 16);
            // w and h are clamped inside the builder, after the key was formed from the caller's
            // values.
            return Memo($"fret|{w}|{h}|{K}|{C(baseC)}", () => {
                w = Math.Max(1, w); h = Math.Max(1, h);
                Bitmap bg = Colorized(Pix.Mottle(w, h, .9, _seed++),
                    Pix.Sc(baseC, .62, 0), Pix.Sc(baseC, 1.35, 0)).ToBitmap();
                // With K = 1 the tile is 24 px, lines are 2 px and a cell is 3 px; the 10 px floor
                // keeps the pattern readable at small K.
                int u = Math.Max(10, (int)Math.Round(24 * K));      // 문양 타일 한 변
                int w1 = Math.Max(1, (int)Math.Round(2 * K));       // 선 굵기
                Img cp;
                using (var ti = Pix.New(u, u)) {
                    using (var g = Graphics.FromImage(ti)) {
                        // SourceCopy makes the dark pass replace the pixels it overlaps, alpha
                        // included, instead of blending over the light pass.
                        g.CompositingMode = CompositingMode.SourceCopy;
                        double cell = u / 8.0;
                        // The light translucent pass is offset by w1 down and right and the dark
                        // pass sits at 0, so each line gets a thin highlight on its lower-right
                        // side. Each pass draws two nested square outlines, inset half a cell and
                        // 2.5 cells, plus two bars at mid-height joining them on the left and
                        // right.
                        foreach (var (col, ox) in new[]{ (Pix.A(Pix.Sc(baseC, 1.7, 0), 55), w1), (Pix.A(Pix.Sc(baseC, .45, 0), 170), 0) }) {
                            RectOutline(g, cell*.5+ox, cell*.5+ox, u-cell*.5+ox, u-cell*.5+ox, col, w1);
                            RectOutline(g, cell*2.5+ox, cell*2.5+ox, u-cell*2.5+ox, u-cell*2.5+ox, col, w1);
                            using (var sb = new SolidBrush(col)) {
                                g.FillRectangle(sb, (float)(cell*.5+ox), (float)(u/2.0+ox), (float)(cell*2), w1);
                                g.FillRectangle(sb, (float)(u-cell*2.5+ox), (float)(u/2.0+ox), (float)(cell*2), w1);
                            }
                        }
                    }
                    // Tiles are drawn unscaled every u pixels from the origin, and tiles on the
                    // far edges are cut off by the bitmap bounds. The default SourceOver blends
                    // the translucent lines over the mottle.
                    using (var g = Graphics.FromImage(bg))
                        for (int y2 = 0; y2 < h; y2 += u)
                            for (int x2 = 0; x2 < w; x2 += u) g.DrawImageUnscaled(ti, x2, y2);
                }
                cp = Img.From(bg); bg.Dispose();
                // The vignette margin is 18% of the shorter side, e.g. 18 px for 200×100, and also
                // serves as the blur sigma.
                int mg = (int)(Math.Min(w, h) * 0.18);
                double[] ex = Edge1D(w, mg, Math.Max(1, mg)), ey = Edge1D(h, mg, Math.Max(1, mg));
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++) {
                        // The edge weight is remapped so brightness never drops below 55%: e 0 →
                        // 0.55, e 0.5 → 0.775, e 1 → 1. Only the three colour bytes are scaled.
                        double e = ex[x] * ey[y]; e += (1 - e) * 0.55; int i = (y * w + x) * 4;
                        for (int q = 0; q < 3; q++) cp.P[i + q] = (byte)(cp.P[i + q] * e);
                    }
                return cp.ToBitmap();
            });
        }
        /// <summary>
        /// Fills a w-thick rectangular ring whose outer edge covers the rounded coordinates
        /// inclusively, hence the +1: x0 1.4 and x1 20.6 cover columns 1 through 21. The side bands
        /// start below the top band and stop above the bottom one, so no pixel is painted twice and
        /// translucent colours don't double up at the corners.
        /// </summary>
        static void RectOutline(Graphics g, double x0, double y0, double x1, double y1, Color c, int w) {
            using (var sb = new SolidBrush(c)) {
                float X0 = (float)Math.Round(x0), Y0 = (float)Math.Round(y0);
                float X1 = (float)Math.Round(x1) + 1, Y1 = (float)Math.Round(y1) + 1;
                g.FillRectangle(sb, X0, Y0, X1 - X0, w);
                g.FillRectangle(sb, X0, Y1 - w, X1 - X0, w);
                g.FillRectangle(sb, X0, Y0 + w, w, Y1 - Y0 - 2 * w);
                g.FillRectangle(sb, X1 - w, Y0 + w, w, Y1 - Y0 - 2 * w);
            }
        }

        /// <summary>
        /// Face chooses what fills a Carved panel's interior: nothing, a light parchment, or a
        /// noisy vertical gradient from a to b.
        /// </summary>
        public enum Face { None, Parch, Grad, Parchment = Parch, Bottom = Grad }
        /// <summary>
        /// Plaque picks a PlaqueText colour scheme; Wood and WoodHi are handed to WoodText.
        /// </summary>
        public enum Plaque { Normal, Primary, Danger, Lacquer, Wood, WoodHi, Regular = Normal, Standard = Normal, Accent = Primary, Highlight = Lacquer }

        /// <summary>조각 패널: 두께 t 의 사방 프레임(상단빛/하단그늘) + 필요 시 면(양피지/그라데이션).</summary>
        public static Bitmap Carved(int w, int h, int t, Face face, Color a, Color b, Color baseC,
                                    double r = 3, bool inset = false, bool curls = false, double K = 1.0) {
            // The result is the shared cached bitmap, and corner rounding uses r·K.
            return Memo($"carved|{w}|{h}|{t}|{face}|{C(a)}|{C(b)}|{C(baseC)}|{r}|{inset}|{curls}|{K}",
                () => CarvedMake(w, h, t, face, a, b, baseC, r, inset, curls, K));
        }
        static Bitmap CarvedMake(int w, int h, int t, Face face, Color a, Color b, Color baseC,
                                 double r, bool inset, bool curls, double K) {
            w = Math.Max(4, w); h = Math.Max(4, h);
            // Border thickness is kept between 1 and half the shorter side less one, e.g. at most
            // 4 for a 10×10 panel, so some interior always remains.
            t = Math.Max(1, Math.Min(t, (Math.Min(w, h) - 2) / 2));
            // The border art is built at twice the size and shrunk at the end, which smooths the
            // bevel diagonals and thin lines.
            int W = w * 2, H = h * 2, T = t * 2;
            Bitmap bg = Colorized(Pix.Mottle(w, h, .7, _seed++), Pix.Sc(baseC, .72, 0), Pix.Sc(baseC, 1.2, 0)).ToBitmap();
            using (bg)
            using (var o = Pix.New(W, H)) {
                using (var g = Graphics.FromImage(o)) {
                    // The clip excludes the interior, so the stretched mottle and the bevel paint
                    // only the border band.
                    using (var reg = new Region(new Rectangle(0, 0, W, H))) {
                        reg.Exclude(new Rectangle(T, T, W - 2 * T, H - 2 * T));
                        g.SetClip(reg, CombineMode.Replace);
                        g.InterpolationMode = InterpolationMode.Bilinear;
                        g.PixelOffsetMode = PixelOffsetMode.Half;
                        g.DrawImage(bg, 0, 0, W, H);
                        Color lt = Pix.A(Pix.Sc(baseC, 1.6, 20), 175), dk = Pix.A(Pix.Sc(baseC, .38, 0), 200);
                        if (inset) { Color tmp = dk; dk = lt; lt = tmp; }
                        // The light polygon covers the top and left trapezoids and the dark one
                        // covers the bottom and right; they meet on the corner diagonals. An inset
                        // panel swaps the two colours so it reads as sunken.
                        using (var sb = new SolidBrush(lt))
                            g.FillPolygon(sb, new[]{ new Point(0,0), new Point(W,0), new Point(W-T,T),
                                                     new Point(T,T), new Point(T,H-T), new Point(0,H) });
                        using (var sb2 = new SolidBrush(dk))
                            g.FillPolygon(sb2, new[]{ new Point(W,H), new Point(0,H), new Point(T,H-T),
                                                      new Point(W-T,H-T), new Point(W-T,T), new Point(W,0) });
                        g.ResetClip();
                        // 돋을새김 턱 + 흑 외곽
                        g.CompositingMode = CompositingMode.SourceCopy;
                        // Line width is about 1.3·K at the doubled scale; K = 1 gives round(2.6) =
                        // 3.
                        int w1 = Math.Max(1, (int)Math.Round(1.3 * K * 2));
                        if (t >= 4) {
                            int ht = T / 2;
                            RectOutline(g, ht, ht, W - 1 - ht, H - 1 - ht, Pix.A(Pix.Sc(baseC, .45, 0), 150), 2);
                            RectOutline(g, ht + 2, ht + 2, W - 1 - ht - 2, H - 1 - ht - 2, Pix.A(Pix.Sc(baseC, 1.5, 20), 90), 1);
                        }
                        // A dark line is centred on the inner border edge and another traces the
                        // outer edge, both written with SourceCopy.
                        RectOutline(g, T - w1 / 2, T - w1 / 2, W - 1 - T + w1 / 2, H - 1 - T + w1 / 2,
                                    Color.FromArgb(36, 18, 6), Math.Max(1, w1 / 2 + 1));
                        RectOutline(g, 0, 0, W - 1, H - 1, Color.FromArgb(28, 14, 4), w1);
                        g.CompositingMode = CompositingMode.SourceOver;

                        // Corner curls need a border of at least 4 px and a shorter side over 60
                        // px. Each corner has its own start angle and turning direction. A wide
                        // dark pen and a narrower gold pen trace the same points, giving an
                        // outlined gold stroke, and a gold dot marks each centre.
                        if (curls && t >= 4 && Math.Min(w, h) > 60) {   // 모서리 소용돌이
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            var corners = new[]{
                                (T*.95, T*.95, 3.93, 1.0), (W-T*.95, T*.95, 5.5, -1.0),
                                (T*.95, H-T*.95, 2.36, -1.0), (W-T*.95, H-T*.95, .79, 1.0) };
                            foreach (var (cx, cy, rot, sgn) in corners) {
                                var pts = Spiral(cx, cy, T * 1.05, rot, sgn, turns: 1.35, n: 40);
                                using (var p1 = new Pen(Color.FromArgb(36, 18, 6), Math.Max(2, (int)(2.6 * K * 2))) { LineJoin = LineJoin.Round })
                                    g.DrawLines(p1, pts);
                                using (var p2 = new Pen(Gold, Math.Max(1, (int)(1.3 * K * 2))) { LineJoin = LineJoin.Round })
                                    g.DrawLines(p2, pts);
                                using (var bp = new SolidBrush(GoldL))
                                    g.FillEllipse(bp, (float)(cx - 3.2), (float)(cy - 3.2), 6.4f, 6.4f);
                            }
                        }
                    }
                }
                // The face is painted first at (t, t) and the shrunk border goes over it. The
                // interior of o is never painted apart from the inner outline, so the face shows
                // through.
                var frame = Pix.New(w, h);
                using (var g = Graphics.FromImage(frame)) {
                    // The clamp on t already keeps the interior non-empty; this guard also skips
                    // Face.None.
                    if (face != Face.None && w > 2 * t && h > 2 * t) {
                        int cw = w - 2 * t, ch = h - 2 * t;
                        using (var fb = FaceImg(face, cw, ch, a, b)) {
                            if (inset) {   // 안쪽 상단 그늘
                                using (var g2 = Graphics.FromImage(fb)) {
                                    // The inner shadow spans 2t rows, with alpha falling from 70:
                                    // t 3 gives 6 rows at 70, 59, 47, 35, 24, 12.
                                    int sh = Math.Max(2, t * 2);
                                    for (int dy = 0; dy < sh; dy++)
                                        using (var pn = new Pen(Color.FromArgb(Math.Max(0, 70 - dy * 70 / sh), 0, 0, 0)))
                                            g2.DrawLine(pn, 0, dy, cw, dy);
                                }
                            }
                            g.DrawImageUnscaled(fb, t, t);
                        }
                    }
                    // 테두리를 1/2 로 축소해 덮음
                    using (var sm = Pix.Resize(o, w, h)) g.DrawImage(sm, 0, 0, w, h);
                }
                // Corners are rounded by scaling alpha only, so the colour bytes stay as drawn.
                if (r > 0) RoundAlpha(frame, r * K);   // 둥근모서리
                return frame;
            }
        }
        /// <summary>
        /// Parch uses a as the parchment base with weak noise and a faint burn, ignoring b. Any
        /// other face is a vertical gradient from a on the top row to b on the bottom row, with
        /// noise overlaid at 35%.
        /// </summary>
        static Bitmap FaceImg(Face face, int w, int h, Color a, Color b) {
            if (face == Face.Parch)
                return ParchImg(w, h, a, burn: 0.30, amp: 0.28).ToBitmap();
            double[,] n = Pix.Mottle(w, h, .5, _seed++);
            var img = new Img(w, h);
            for (int y = 0; y < h; y++) {
                double t = (double)y / Math.Max(1, h - 1);
                int gr = (int)(a.R + (b.R - a.R) * t), gg = (int)(a.G + (b.G - a.G) * t), gb = (int)(a.B + (b.B - a.B) * t);
                for (int x = 0; x < w; x++) {
                    double g = n[y, x];
                    // Overlay blend: values at or above 128 are screened, lower ones multiplied.
                    // Mid-grey noise (128) leaves a channel almost unchanged: 200 gives 255 −
                    // 2·55·127/255 ≈ 200, and 100 gives 2·100·128/255 ≈ 100.
                    int ov(int v) { return v >= 128 ? (int)(255 - 2 * (255 - v) * (255 - g) / 255.0)
                                                    : (int)(2 * v * g / 255.0); }
                    int i = (y * w + x) * 4;
                    // The result is 65% plain gradient and 35% overlay, written in B, G, R order
                    // like the other buffers.
                    img.P[i + 2] = (byte)(gr * .65 + ov(gr) * .35);
                    img.P[i + 1] = (byte)(gg * .65 + ov(gg) * .35);
                    img.P[i]     = (byte)(gb * .65 + ov(gb) * .35);
                    img.P[i + 3] = 255;
                }
            }
            return img.ToBitmap();
        }
        /// <summary>알파 채널만 라운드.</summary>
        static void RoundAlpha(Bitmap b, double r) {
            // A white rounded rectangle is drawn at three times size and shrunk to w×h, so corner
            // pixels get fractional mask alpha. Each pixel's alpha is multiplied by the mask's, so
            // already transparent pixels stay transparent and colour bytes are untouched.
            int w = b.Width, h = b.Height;
            using (var mk = Pix.New(w * 3, h * 3)) {
                using (var m = Pix.G(mk)) Pix.FillRR(m, 0, 0, w * 3 - 1, h * 3 - 1, (int)(r * 3), Color.White);
                using (var sm = Pix.Resize(mk, w, h)) {
                    var a = Img.From(sm); var px = Img.From(b);
                    for (int i = 0; i < px.P.Length; i += 4) px.P[i + 3] = (byte)(px.P[i + 3] * a.P[i + 3] / 255);
                    var bd = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    // Rows are copied back one at a time because the bitmap's Stride can be larger
                    // than w·4, while the buffer rows are packed.
                    for (int y = 0; y < h; y++) Marshal.Copy(px.P, y * w * 4, bd.Scan0 + y * bd.Stride, w * 4);
                    b.UnlockBits(bd);
                }
            }
        }
        /// <summary>
        /// Returns n+1 points for t from 0 to 1. The angle advances sgn·turns·2π from rot, and the
        /// radius shrinks linearly to 18% of r, e.g. 20 → 3.6 at the end.
        /// </summary>
        static PointF[] Spiral(double cx, double cy, double r, double rot, double sgn, double turns, int n) {
            var pts = new PointF[n + 1];
            for (int i = 0; i <= n; i++) {
                double t = (double)i / n, a = rot + sgn * t * turns * 2 * Math.PI, rr = r * (1 - 0.82 * t);
                pts[i] = new PointF((float)(cx + rr * Math.Cos(a)), (float)(cy + rr * Math.Sin(a)));
            }
            return pts;
        }

        // ---------------- 프레임 조각 (ui_frame.json) ----------------
        static Dictionary<string, Bitmap> _frame;
        /// <summary>
        /// On first call, loads five parts from the embedded ui_frame.json, each built by
        /// CellArt.FromB64 from its string value. Any failure is swallowed and leaves the missing
        /// keys absent. Because _frame is already non-null by then, loading is never retried, and
        /// callers get null for any absent part. The lock is shared with Memo.
        /// </summary>
        static Bitmap FramePart(string key) {
            lock (_memo) {   // _frame 초기화 경쟁 방지
                if (_frame == null) {
                    _frame = new Dictionary<string, Bitmap>();
                    try {
                        using (var s = typeof(UiArt).Assembly.GetManifestResourceStream("ui_frame.json")) {
                            var jo = System.Text.Json.Nodes.JsonNode.Parse(s);
                            foreach (var k in new[]{ "bg", "wood", "scroll_l", "scroll_m", "scroll_r" })
                                _frame[k] = CellArt.FromB64((string)jo[k]);
                        }
                    } catch { }
                }
                return _frame.TryGetValue(key, out var v) ? v : null;
            }
        }
        /// <summary>프레임 배경을 w×h 로 맞춤.</summary>
        public static Bitmap OptFrame(int w, int h) {
            // Null when the background part is unavailable, so callers must handle a missing
            // frame.
            var bg = FramePart("bg"); if (bg == null) return null;
            // A same-size request is cloned so the cache owns its own bitmap, and Memo's disposal
            // on clearing never touches the shared frame part.
            return Memo($"optframe|{w}|{h}", () =>
                bg.Width == w && bg.Height == h ? (Bitmap)bg.Clone() : Pix.Resize(bg, w, h));
        }
        /// <summary>두루마리(왼끝·가운데 반복·오른끝).</summary>
        public static Bitmap Scroll(int w, int h) {
            // Null unless all three scroll parts loaded.
            var l = FramePart("scroll_l"); var m = FramePart("scroll_m"); var r = FramePart("scroll_r");
            if (l == null || m == null || r == null) return null;
            return Memo($"scroll|{w}|{h}", () => {
                // The scroll is assembled at the end caps' native height with the target's aspect
                // ratio. The width is at least both caps plus 4, e.g. caps 60 px high and a 300×30
                // target give 600 px.
                int ah = l.Height, aw = Math.Max(l.Width + r.Width + 4, (int)Math.Round(w * (double)ah / h));
                using (var ar = Pix.New(aw, ah)) {
                    using (var g = Graphics.FromImage(ar)) {
                        // The middle is tiled with mirrored repeats and overlaps each cap by 1 px
                        // to avoid seams. The caps are drawn afterwards, on top of the overlap.
                        using (var tb = new TextureBrush(m, WrapMode.TileFlipX))
                            g.FillRectangle(tb, l.Width - 1, 0, aw - l.Width - r.Width + 2, ah);
                        g.DrawImageUnscaled(l, 0, 0);
                        g.DrawImageUnscaled(r, aw - r.Width, 0);
                    }
                    // Only this final resize changes the art's scale, so caps and middle shrink by
                    // the same factor.
                    return Pix.Resize(ar, w, h);
                }
            });
        }
        /// <summary>나무 표지판(판+음영+텍스트). state 0기본/1hover/2down.</summary>
        public static Bitmap WoodText(int w, int h, string label, double size, int state, bool bright, double K) {
            // Cached and shared; state 2 darkens the board, fades the top highlight and drops the
            // label 1 px.
            return Memo($"wood|{w}|{h}|{label}|{size}|{state}|{bright}|{K}",
                () => {
                    var wt = FramePart("wood");
                    var img = Pix.New(w, h);
                    using (var g = Pix.G(img)) {
                        if (wt != null) {
                            // The tile width keeps the grain's aspect when the tile is later
                            // scaled to h, but is never narrower than the texture. A 64×32 texture
                            // and a 200×40 board give a 160×32 tile.
                            using (var tile = Pix.New(Math.Max(wt.Width, (int)Math.Round(w * (double)wt.Height / h)), wt.Height)) {
                                using (var g2 = Graphics.FromImage(tile)) {
                                    using (var tb = new TextureBrush(wt, WrapMode.TileFlipX))
                                        g2.FillRectangle(tb, 0, 0, tile.Width, tile.Height);
                                }
                                using (var sm = Pix.Resize(tile, w, h)) g.DrawImageUnscaled(sm, 0, 0);
                            }
                        } else {
                            // Without the wood part, a vertical brown gradient stands in.
                            using (var br = new LinearGradientBrush(new Rectangle(0, 0, w, h),
                                       Color.FromArgb(150, 78, 30), Color.FromArgb(92, 40, 12), 90f))
                                g.FillRectangle(br, 0, 0, w, h);
                        }
                        // Hover adds a faint warm wash and pressed adds a dark one, both over the
                        // whole board.
                        if (state != 0)
                            using (var f = new SolidBrush(state == 1 ? Color.FromArgb(38, 255, 220, 140) : Color.FromArgb(70, 0, 0, 0)))
                                g.FillRectangle(f, 0, 0, w, h);
                        int w1 = Math.Max(1, (int)Math.Round(1.4 * K));
                        // The border pen is offset by half its width so the whole stroke stays
                        // inside the bitmap.
                        using (var p2 = new Pen(Color.FromArgb(46, 18, 6), w1)) g.DrawRectangle(p2, w1 / 2f, w1 / 2f, w - w1, h - w1);
                        using (var p3 = new Pen(Color.FromArgb(state == 2 ? 30 : 110, 255, 214, 150), 1f))
                            g.DrawLine(p3, w1 + 1, w1, w - w1 - 2, w1);
                        // 텍스트
                        double cx = w / 2.0, cy = h / 2.0 + (state == 2 ? 1 : 0);
                        // The dark copy at +1,+1 is drawn first, so the coloured label sits on a
                        // drop shadow.
                        if (label != "") {
                            Text(g, cx + 1, cy + 1, label, size, true, Color.FromArgb(40, 14, 4), "mm");
                            Text(g, cx, cy, label, size, true, bright ? Color.FromArgb(255, 238, 130) : Color.FromArgb(246, 214, 120), "mm");
                        }
                    }
                    return img;
                });
        }
        /// <summary>종류별 색의 조각 버튼 판. Wood/WoodHi 는 나무 표지판.</summary>
        public static Bitmap PlaqueText(int w, int h, string label, double size, Plaque kind, int state, double K) {
            // Wood kinds are delegated and cached under WoodText's own key.
            if (kind == Plaque.Wood || kind == Plaque.WoodHi)
                return WoodText(w, h, label, size, state, kind == Plaque.WoodHi, K);
            return Memo($"plaque|{w}|{h}|{label}|{size}|{kind}|{state}|{K}", () => {
                Color top, bot, baseC, ink, under;
                // top and bot are the face gradient, baseC tints the carved frame, ink colours the
                // label, and under is used only by Primary.
                switch (kind) {
                    case Plaque.Primary:
                        (top, bot, baseC, ink, under) = (Color.FromArgb(250, 206, 104), Color.FromArgb(200, 134, 42),
                            Color.FromArgb(226, 170, 70), Pix.Hex("#3a1a06"), Color.FromArgb(255, 240, 190));
                        break;
                    case Plaque.Danger:
                        (top, bot, baseC, ink, under) = (Color.FromArgb(168, 48, 28), Color.FromArgb(102, 22, 10),
                            Color.FromArgb(180, 70, 40), Pix.Hex("#ffe9c8"), Color.Black);
                        break;
                    case Plaque.Lacquer:
                        (top, bot, baseC, ink, under) = (Color.FromArgb(132, 40, 20), Color.FromArgb(74, 18, 8),
                            Color.FromArgb(196, 146, 60), Pix.Hex("#ffe08a"), Color.Black);
                        break;
                    default:
                        (top, bot, baseC, ink, under) = (Color.FromArgb(132, 82, 38), Color.FromArgb(76, 42, 16),
                            Color.FromArgb(150, 100, 46), Pix.Hex("#f7dc92"), Color.Black);
                        break;
                }
                // Hover brightens both gradient ends, which also changes the Carved cache key.
                if (state == 1) {
                    top = Pix.Sc(top, 1.12, 8);
                    bot = Pix.Sc(bot, 1.12, 8);
                }
                // Frame thickness is round(2.6·K) with a floor of 2, e.g. 3 at K = 1. A pressed
                // plaque uses the inset frame.
                int t = Math.Max(2, (int)Math.Round(2.6 * K));
                // Carved returns the shared cached bitmap, so it is cloned before text is drawn on
                // it.
                var img = (Bitmap)Carved(w, h, t, Face.Grad, top, bot, baseC, 3, state == 2, false, K).Clone();
                using (var g = Pix.G(img)) {
                    double cx = w / 2.0, cy = h / 2.0 + (state == 2 ? 1 : 0);
                    // Primary gets a light copy 1 px below for an engraved look; the other kinds
                    // get a dark diagonal shadow.
                    if (kind == Plaque.Primary)
                        Text(g, cx, cy + 1, label, size, true, under, "mm");
                    else
                        Text(g, cx + 1, cy + 1, label, size, true, Pix.Hex("#1a0a02"), "mm");
                    Text(g, cx, cy, label, size, true, ink, "mm");
                }
                return img;
            });
        }
        /// <summary>그라데이션 둥근 상자 + 구리·금 테두리 띠.</summary>
        public static Bitmap BaramBox(int w, int h, Color top, Color bot, double r, double u) {
            return Memo($"baram|{w}|{h}|{C(top)}|{C(bot)}|{r}|{u}", () => {
                // Drawn at four times size and shrunk at the end; both sides are floored at 1.
                int SS = 4, W = Math.Max(1, w) * SS, H = Math.Max(1, h) * SS;
                using (var bm = Pix.New(W, H)) {
                    using (var g = Pix.G(bm)) {
                        // Corner radius is r·u scaled by 4, truncated and at least 1.
                        double rr = Math.Max(1, (int)(r * u * SS));
                        // The gradient rectangle reaches one pixel beyond the box at each end, so
                        // the top and bottom rows take the end colours and not the brush's wrapped
                        // tiling.
                        using (var path = Pix.RR(0, 0, W, H, (float)rr))
                        using (var br = new LinearGradientBrush(new Rectangle(0, -1, W, H + 2), top, bot, 90f))
                            g.FillPath(br, path);
                        // 구리 외곽 띠 + 금 띠 + 어두운 금 안쪽 띠
                        int w1 = Px(1.6), w2 = Px(1.2);
                        // Three nested rings, each with its radius reduced by its inset so the
                        // corners stay concentric. At u = 1: bronze 6 px from the edge, gold 5 px
                        // inside it, then dark gold 2 px starting 11 px in.
                        Pix.StrokeRR(g, 0, 0, W - 1, H - 1, rr, Brz, w1);
                        Pix.StrokeRR(g, w1, w1, W - 1 - w1, H - 1 - w1, Math.Max(1, rr - w1), Gold, w2);
                        int i2 = w1 + w2;
                        Pix.StrokeRR(g, i2, i2, W - 1 - i2, H - 1 - i2, Math.Max(1, rr - i2), GoldD, Math.Max(1, Px(0.6)));
                    }
                    return Pix.Resize(bm, Math.Max(1, w), Math.Max(1, h));
                }
                // Converts a size in u units to a pixel count at the 4× scale, never below 1.
                int Px(double v) { return Math.Max(1, (int)Math.Round(v * u * SS)); }
            });
        }
        /// <summary>안티앨리어스 원(+상단 하이라이트).</summary>
        public static Bitmap Circle(int d, Color fill, Color? outline, int ow) {
            // A null outline leaves an empty key segment. The circle is drawn at four times size
            // and shrunk to d.
            return Memo($"circle|{d}|{C(fill)}|{outline?.ToArgb():x}|{ow}", () => {
                int s = d * 4;
                using (var bm = Pix.New(s, s)) {
                    using (var g = Pix.G(bm)) {
                        using (var f = new SolidBrush(fill)) g.FillEllipse(f, 0, 0, s - 1, s - 1);
                        // The pen is inset by half its width so the whole outline stays inside the
                        // circle.
                        if (outline != null)
                            using (var pn = new Pen(outline.Value, ow * 4))
                                g.DrawEllipse(pn, ow * 4 / 2f, ow * 4 / 2f, s - 1 - ow * 4, s - 1 - ow * 4);
                        // 상단 하이라이트
                        using (var sbg = new SolidBrush(Color.FromArgb(70, 255, 255, 255)))
                            g.FillEllipse(sbg, s * 0.2f, s * 0.1f, s * 0.6f, s * 0.4f);
                    }
                    // The highlight ellipse sits in the upper part and shrinks along with the
                    // rest.
                    return Pix.Resize(bm, d, d);
                }
            });
        }
        /// <summary>둥근모서리 상자(3배 해상도로 그려 축소).</summary>
        public static Bitmap RBox(int w, int h, double r, Color fill, Color? outline = null, int ow = 0) {
            // Drawn at three times size: the radius is truncated to an integer, floored at 1, then
            // tripled.
            return Memo($"rbox|{w}|{h}|{r}|{C(fill)}|{outline?.ToArgb():x}|{ow}", () => {
                w = Math.Max(1, w); h = Math.Max(1, h);
                const int SS = 3;
                using (var bm = Pix.New(w * SS, h * SS)) {
                    using (var g = Pix.G(bm)) {
                        double rr = Math.Max(1, (int)r) * SS;
                        Pix.FillRR(g, 0, 0, w * SS - 1, h * SS - 1, rr, fill);
                        // An outline needs both a colour and a positive width; otherwise only the
                        // fill is drawn.
                        if (outline != null && ow > 0)
                            Pix.StrokeRR(g, 0, 0, w * SS - 1, h * SS - 1, rr, outline.Value, ow * SS);
                    }
                    return Pix.Resize(bm, w, h);
                }
            });
        }

        // ================================================================
        //  텍스트
        // ================================================================
        /// <summary>텍스트: px=round(size·1.35), anchor(가로 l/m/r · 세로 a/m/d) 정위치, 선택적 외곽선.
        ///   외곽선이 없고 SharpText 면 ClearType 로 그림. 반환값은 측정 폭.</summary>
        public static float Text(Graphics g, double x, double y, string s, double size, bool bold, Color col,
                     string anchor = "lm", double stroke = 0, Color? strokeCol = null) {
            // Null or empty text draws nothing and measures 0.
            if (string.IsNullOrEmpty(s)) return 0;
            // The pixel size uses .NET's midpoint-to-even rounding: size 10 gives 13.5 → 14, and
            // size 12 gives 16.2 → 16.
            double px = Math.Round(size * 1.35);
            var (fam, fstyle) = Pix.Ui(bold ? "bold" : "light");
            float raw = Pix.TextLen(s, px, fam, fstyle);
            int em = fam.GetEmHeight(fstyle);
            // Cell ascent and descent are scaled from font design units to pixels.
            double Asc = fam.GetCellAscent(fstyle) * px / em, Des = fam.GetCellDescent(fstyle) * px / em;
            // anchor needs at least two characters: the first is l, m or r (left, centre, right),
            // the second is a, d or anything else for middle.
            double tx = anchor[0] == 'm' ? x - raw / 2f : (anchor[0] == 'r' ? x - raw : x);
            // 'a' puts the cell top at y, 'd' puts the cell bottom at y, and middle centres the
            // cell: ascent 14 with descent 4 gives ty = y − 9.
            double ty = anchor[1] == 'a' ? y : (anchor[1] == 'd' ? y - Asc - Des : y - (Asc + Des) / 2.0);
            // Without a stroke and with SharpText on, the string is drawn as ClearType glyphs;
            // otherwise it becomes a filled path.
            if (stroke <= 0 && SharpText) {
                var hint = g.TextRenderingHint;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (var f = new Font(fam, (float)px, fstyle, GraphicsUnit.Pixel)) {
                    // The horizontal anchor is recomputed from the Font's own measurement, but the
                    // return value stays raw.
                    float w = g.MeasureString(s, f, PointF.Empty, StringFormat.GenericTypographic).Width;
                    tx = anchor[0] == 'm' ? x - w / 2f : (anchor[0] == 'r' ? x - w : x);
                    using (var br = new SolidBrush(col))
                        g.DrawString(s, f, br, (float)Math.Round(tx), (float)Math.Round(ty), StringFormat.GenericTypographic);
                    // The caller's TextRenderingHint is restored before returning.
                    g.TextRenderingHint = hint;
                    return raw;
                }
            }
            // The path branch switches on antialiasing and restores the caller's SmoothingMode
            // afterwards.
            var old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var gp = new GraphicsPath()) {
                gp.AddString(s, fam, (int)fstyle, (float)px, new PointF((float)tx, (float)ty), StringFormat.GenericTypographic);
                // The pen is twice the stroke width and centred on the glyph outline; the fill
                // drawn afterwards covers the inner half, leaving a visible outline of width
                // stroke.
                if (stroke > 0)
                    using (var pn = new Pen(strokeCol ?? Color.Black, (float)(stroke * 2)) { LineJoin = LineJoin.Round })
                        g.DrawPath(pn, gp);
                using (var f = new SolidBrush(col)) g.FillPath(f, gp);
            }
            g.SmoothingMode = old;
            return raw;
        }
        /// <summary>3배 px 에서 글자별 정수 전진폭을 합해 1/3 로 환산한 폭.</summary>
        public static float TextWidth(string s, double size, bool bold) {
            // Measuring at three times the pixel size and dividing by 3 reduces per-character
            // rounding error: size 10 → 14 px → measured at 42 px.
            return AdvLen(s, Math.Round(size * 1.35) * 3, bold ? "bold" : "light") / 3f;
        }
        /// <summary>글자별 정수 전진폭 합(뒤 공백 포함 측정, 캐시).</summary>
        public static float AdvLen(string s, double px, string weight) {
            // Sums each character's rounded advance, so pair kerning is not reflected. Each UTF-16
            // unit is measured on its own, and an empty string gives 0.
            int a = 0;
            foreach (char c in s) {
                int wv;
                lock (_adv) {   // 병렬 측정 시 사전 경합 방지
                    if (!_adv.TryGetValue((c, px, weight), out wv)) {
                        var (fam, fs) = Pix.Ui(weight);
                        using (var f = new Font(fam, (float)px, fs, GraphicsUnit.Pixel))
                        using (var bm = new Bitmap(1, 1))
                        using (var g = Graphics.FromImage(bm)) {
                            // The shared typographic format is cloned before its flags change.
                            // MeasureTrailingSpaces gives a space a real width instead of zero.
                            using var sf = (StringFormat)StringFormat.GenericTypographic.Clone();
                            sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                            wv = (int)Math.Round(g.MeasureString(c.ToString(), f, PointF.Empty, sf).Width);
                        }
                        // The cache key is (char, px, weight), so each size and weight fills its
                        // own entries, and the Font is built only on a miss.
                        _adv[(c, px, weight)] = wv;
                    }
                }
                a += wv;
            }
            return a;
        }
        /// <summary>
        /// Filled by AdvLen under its own lock and never cleared.
        /// </summary>
        static readonly Dictionary<(char, double, string), int> _adv = new Dictionary<(char, double, string), int>();
        /// <summary>
        /// Measures the whole string through Pix.TextLen with the weight's family and style,
        /// without the per-character cache.
        /// </summary>
        public static float UiLen(string s, double px, string weight) {
            var (fam, fs) = Pix.Ui(weight);
            return Pix.TextLen(s, px, fam, fs);
        }

        /// <summary>스킬 아이콘(px 정사각): 효과 그림(없으면 색+글자) + 등급색 테두리.</summary>
        public static Bitmap SkillIcon(SkillLook s, int px, Color tc) {
            // The icon is drawn at three times size with a corner radius of one fifth of that
            // side, then shrunk to px.
            return Memo($"icon|{s.N}|{s.Img}|{px}|{C(tc)}|{C(s.C)}|{s.G}|{CellArt.PixelStyle}",   // PixelStyle: 실행 중 전환 시 캐시 갱신
                () => {
                    int ss = px * 3;
                    int r3 = (int)(ss * (1 / 5.0));
                    using (var bm = Pix.New(ss, ss, Color.FromArgb(10, 6, 4))) {
                        // With no effect image, the tile is flooded with s.C and shows s.G, or
                        // else the first character of s.N.
                        Bitmap drawn = CellArt.EffectRaw(s);   // 효과 그림 — 없으면 null
                        using (var g = Pix.G(bm)) {
                            if (drawn != null) {
                                g.DrawImage(drawn, 0, 0, ss, ss);
                            } else {
                                g.Clear(s.C);
                                Pix.Outlined(g, ss/2.0, ss/2.0, s.G != "" ? s.G : s.N.Substring(0,1), ss*.6,
                                    Color.FromArgb(255,246,230), Color.FromArgb(30,16,8), 3, null, FontStyle.Bold);
                            }
                        }
                        using (var sm = Pix.New(ss, ss)) {
                            using (var gp = Pix.G(sm)) {
                                // The face is clipped to the rounded square before the 6 px border
                                // (2 px after shrinking) is stroked in tc.
                                using (var path = Pix.RR(0, 0, ss, ss, r3)) {
                                    gp.SetClip(path); gp.DrawImageUnscaled(bm, 0, 0); gp.ResetClip();
                                }
                                Pix.StrokeRR(gp, 0, 0, ss - 1, ss - 1, r3, tc, 6);
                            }
                            return Pix.Resize(sm, px, px);
                        }
                    }
                });
        }
        /// <summary>단축키 칸(w×h, 3배로 그려 축소). 스킬이 없으면 빈 칸에 키 이름만,
        ///   있으면 흐린 효과 그림 + 등급색 테두리 + 키·이름·쿨타임·"버프" 표시.</summary>
        public static Bitmap KeyImg(string k, SkillLook s, int w, int h, double K, bool buff) {
            // The key includes s?.Cd because the border colour comes from TierColor(s.Cd). A null
            // skill draws an empty slot that shows only the key name k.
            return Memo($"key|{k}|{s?.N}|{s?.Img}|{s?.Cd}|{w}|{h}|{K}|{buff}|{CellArt.PixelStyle}", () => {
                int W = w * 3, H = h * 3;
                // u is K at the 3× drawing scale; the corner radius is 7u, e.g. 21 at K = 1.
                double u = K * 3;
                int r = (int)(7 * u);
                using (var bm = Pix.New(W, H)) {
                    using (var g = Pix.G(bm)) {
                        if (s == null) {
                            Pix.FillRR(g, 0, 0, W - 1, H - 1, r, Color.FromArgb(34, 16, 10));
                            Pix.StrokeRR(g, 0, 0, W - 1, H - 1, r, Color.FromArgb(107, 74, 42), Math.Max(1, (int)u));
                            // The key label starts at 13u and shrinks in steps of 3 until it fits
                            // within W − 6u or reaches 8u: at K = 1, from 39 down to no less than
                            // 24.
                            int sz = (int)(13 * u);
                            while (sz > 8 * u && UiLen(k, sz, "bold") > W - 6 * u) sz -= 3;
                            TextPx(g, W / 2.0, H / 2.0, k, sz, true, Color.FromArgb(110, 84, 52), "mm", 0);
                        } else {
                            Color tc = CellArt.TierColor(s.Cd);
                            using (var face = Pix.New(W, H, Color.FromArgb(10, 6, 4))) {
                                Bitmap drawn = CellArt.EffectRaw(s);
                                if (drawn != null) {
                                    using (var g2 = Graphics.FromImage(face))
                                    using (var ia = new ImageAttributes()) {
                                        g2.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                        // Matrix33 at 0.62 draws the effect image at 62% opacity
                                        // over the dark backing, dimming it behind the labels.
                                        ia.SetColorMatrix(new ColorMatrix { Matrix33 = 0.62f });
                                        // The larger scale ratio makes the image cover the whole
                                        // slot, centred, with any overflow cropped.
                                        double sc = Math.Max((double)W / drawn.Width, (double)H / drawn.Height);
                                        int dw = (int)(drawn.Width * sc), dh = (int)(drawn.Height * sc);
                                        g2.DrawImage(drawn, new Rectangle((W - dw) / 2, (H - dh) / 2, dw, dh),
                                                     0, 0, drawn.Width, drawn.Height, GraphicsUnit.Pixel, ia);
                                    }
                                }
                                using (var path = Pix.RR(0, 0, W, H, r)) {
                                    g.SetClip(path); g.DrawImageUnscaled(face, 0, 0); g.ResetClip();
                                }
                                Pix.StrokeRR(g, 0, 0, W - 1, H - 1, r, tc, Math.Max(2, (int)(2 * u)));
                                int sw = Math.Max(1, (int)(1.6 * u));
                                // Narrow means w below 62·K. It uses a smaller key label, moves
                                // the second label down to 68% of the height, and hides the s.Cd
                                // label.
                                bool narrow = W < 62 * u;
                                TextPx(g, (int)(5 * u), (int)(3 * u), k, (int)((narrow ? 10 : 11) * u), true, Color.FromArgb(255, 224, 138), "la", sw);
                                // s.N shrinks in steps of 3 from 12.5u until it fits within W − 5u
                                // or reaches 7u.
                                int ns = (int)(12.5 * u);
                                while (ns > 7 * u && UiLen(s.N, ns, "bold") > W - 5 * u) ns -= 3;
                                TextPx(g, W / 2.0, H * (narrow ? 0.68 : 0.55), s.N, ns, true, Color.FromArgb(255, 244, 214), "mm", sw);
                                // Shown only for a positive s.Cd on a wide slot; 1.5 prints as
                                // 1.5s and 2 as 2s.
                                if (s.Cd > 0 && !narrow)
                                    TextPx(g, W - (int)(6 * u), (int)(4 * u), $"{s.Cd:0.##}s", (int)(10 * u), true, tc, "ra", sw);
                                // The buff tag is anchored by its bottom edge 3u above the slot's
                                // bottom.
                                if (buff)
                                    TextPx(g, W / 2.0, H - (int)(3 * u), "버프", (int)(9 * u), true, Color.FromArgb(150, 196, 255), "md", sw);
                            }
                        }
                    }
                    return Pix.Resize(bm, w, h);
                }
            });
        }
        /// <summary>
        /// Divides px by 1.35 so that Text's size·1.35 rounding gives back the same pixel size, and
        /// always adds a black stroke of width sw.
        /// </summary>
        static void TextPx(Graphics g, double x, double y, string s, int px, bool bold, Color col, string anchor, int sw) {
            Text(g, x, y, s, px / 1.35, bold, col, anchor, sw, Color.Black);
        }
        /// <summary>드래그 중 표시: 아이콘 + 스킬 이름을 담은 둥근 상자.</summary>
        public static Bitmap DragGhost(SkillLook s, double K) {
            // Not cached itself: each call returns a new clone that the caller owns, though the
            // icon and box underneath are cached. The icon is cloned too, since fetching the box
            // may clear the cache.
            int ic = (int)(36 * K);
            using Bitmap icon = (Bitmap)SkillIcon(s, ic, CellArt.TierColor(s.Cd)).Clone();
            double fs = 10 * K;
            // Text width is the 3×-measured width of s.N plus 8 px of slack.
            int tw = (int)TextWidth(s.N, fs, true) + 8;
            int pad = (int)(5 * K);
            // One pad on each side of the icon and one after the text: at K = 1, a 36 px icon and
            // pad 5 give a height of 46.
            int bw = ic + tw + 3 * pad, bh = ic + 2 * pad;
            // The fill's alpha of 235 leaves the box slightly see-through while dragging.
            var bm = (Bitmap)RBox(bw, bh, (int)(8 * K), Color.FromArgb(235, 42, 18, 8), Pix.Hex("#e8c36a"), Math.Max(1, (int)(2 * K))).Clone();
            using (var g = Pix.G(bm)) {
                g.DrawImageUnscaled(icon, pad, pad);
                Text(g, ic + 2 * pad, bh / 2.0, s.N, fs, true, Pix.Hex("#ffe9a8"), "lm");
            }
            return bm;
        }
    }
}
