/*
 * Finds text lines in a captured chat region and classifies each one by matching the end of the
 * line against fixed templates. ReadLines builds a grey-text mask with TextMask, splits it into
 * row bands, and scores every template in Tpls at the right end of each band, scaling the window
 * to the band height. An "ok" winner gets a further check: the name part of the line is scored
 * against gyeok templates and can turn the line into "gyeok". A second pass runs once all lines
 * are read, because a "buffon" line must find the PaTail template on its own line or on the line
 * above. Decoded templates are cached in TplCache, and scoring is intersection over union of
 * binary ink.
 */
namespace Misazo;

using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;

/// <summary>One chat log line.</summary>
public sealed class LineInfo
{
    public string? Kind;                              // fail | ok | miss | gyeok | buffon | buffoff | null
    public Dictionary<string, double> Scores = new(); // per-template scores (candidate counting)
    public int Height;                                // line height px (for scaled matching)
    public byte[] Sig = Array.Empty<byte>();          // 32x6 = 192 bytes text signature (combo log matching)
    public GrayImage? NameSig;                        // ok-line gyeok: leftover name region normalized to height 22
    public int TextWidth;                             // px
    public GrayImage? FailCrop;                       // the line's text mask cropped to its text width
    public int Top, Bottom, Right;                    // region rows (Top..Bottom inclusive) / text right edge
}

/// <summary>Reads and classifies the lines of a captured chat log region.</summary>
public static class MessageReader
{
    private const int GyeokGap = 9;           // clean ≥9px separator before the gyeok glyph
    /// <summary>
    /// Public and appended to from outside; every reader takes a lock on this list before reading
    /// it.
    /// </summary>
    public static readonly List<(int Px, string B64)> GyeokTpl = new();
    /// <summary>
    /// Keyed by the caller's key string rather than by the image data, so the first image stored
    /// under a key is the one later calls get back.
    /// </summary>
    private static readonly Dictionary<string, GrayImage> TplCache = new();

    /// <summary>Unpack a signature (base64 greyscale) and binarize it at 127 (cached by key).</summary>
    private static GrayImage Tpl(string key, string b64)
    {
        // The lookup and the insert happen under one lock, so each key is decoded only once even
        // when callers race.
        lock (TplCache) return TplCache.TryGetValue(key, out var t) ? t : TplCache[key] = GrayImage.FromPngBase64(b64).Threshold(127);
    }

    /// <summary>A signature as stored: strokes 255 on 0, AA → binary at 127.</summary>
    public static GrayImage SigUnpack(string b64) => GrayImage.FromPngBase64(b64).Threshold(127);

    // ── colour mask: pixels close to the text grey (64,64,64) ──
    public static GrayImage TextMask(RgbImage img)
    {
        var m = new GrayImage(img.Width, img.Height);
        var src = img.Data;
        for (int i = 0; i < m.Data.Length; i++)
        {
            // Manhattan distance to (64,64,64): a pixel (80,70,60) gives 16+6+4=26 < 40, so it
            // counts as ink. Data is read as three interleaved bytes per pixel.
            int dist = Math.Abs(src[i * 3] - 64) + Math.Abs(src[i * 3 + 1] - 64) + Math.Abs(src[i * 3 + 2] - 64);
            m.Data[i] = dist < 40 ? (byte)255 : (byte)0;
        }
        return m;
    }

    private static double Iou(GrayImage a, GrayImage b, double? inkA = null)
    {
        double inter = GrayImage.InkOfMultiply(a, b);
        // inkA lets a caller pass a precomputed ink total for a; an empty union gives 0 instead of
        // dividing by zero.
        double denom = (inkA ?? a.Ink()) + b.Ink() - inter;
        return denom > 0 ? inter / denom : 0;
    }

    public static double SigScore(GrayImage a, GrayImage b)
    {
        // best IoU of the two signatures on a padded height-22 canvas, with b shifted by ±1px.
        if (Math.Abs(a.Width - b.Width) > 3) return 0;
        double best = 0;
        // The 2px margin on each side keeps b inside the canvas when it is shifted by ±1. Both
        // inputs are pasted at row 0 of a fixed height of 22.
        int canvasW = Math.Max(a.Width, b.Width) + 4;
        foreach (int shift in new[] { -1, 0, 1 })
        {
            var ca = new GrayImage(canvasW, 22); var cb = new GrayImage(canvasW, 22);
            ca.Paste(a, 2, 0); cb.Paste(b, 2 + shift, 0);
            double inter = GrayImage.InkOfMultiply(ca, cb);
            double denom = ca.Ink() + cb.Ink() - inter;
            if (denom > 0) best = Math.Max(best, inter / denom);
        }
        return best;
    }

    /// <summary>IoU of the first wpx columns (dilated) of a candidate crop and a template — the head of an 'ok' line
    /// whose tail score alone is ambiguous.</summary>
    public static double HeadScore(GrayImage cb, GrayImage tpl, int wpx = 54)
    {
        // Max3 thickens both heads so that a 1px stroke offset still overlaps; the default of 54
        // columns matches the width of the miss template.
        var ct = tpl.Crop(0, 0, wpx, 22).Max3();
        var cc = cb.Crop(0, 0, wpx, 22).Max3();
        return Iou(ct, cc);
    }

    // Best IoU of a template of width wid against the window of the line (rows a..b) ending at x1, scaled 22/hLine.
    public static double TailScore(GrayImage m, int a, int b, int x1, int wid, string b64)
    {
        var tmpl = Tpl("tail" + wid, b64);
        int hLine = b - a + 1;
        // Window width in line pixels, e.g. wid 145 on an 18px line gives 145*18/22 = 118; it
        // never drops below 20.
        int sw = Math.Max(20, (int)(wid * hLine / 22.0));               // scaled window width
        double best = 0;
        // Tries five end positions from x1-1 to x1+3; positions whose window would start left of
        // column 0 are skipped.
        for (int s = -2; s <= 2; s++)                                     // tail-start variation
        {
            int px = x1 + 1 + s;
            if (px - sw < 0) continue;
            var cand = m.Crop(px - sw, a, px, b + 1).ResizeBox(wid, 22).Threshold(127);
            best = Math.Max(best, Iou(tmpl, cand));
        }
        return best;
    }

    /// <summary>The gyeok glyph sits at the end of the name region after a clear gap: score the trailing glyph
    /// block against each gyeok template at its own width.</summary>
    public static double GyeokScore(GrayImage? nsig)
    {
        if (nsig == null) return 0;
        double best = 0;
        List<(int, string)> all;
        // The list is copied under the lock so the loop can run while other code appends to
        // GyeokTpl.
        lock (GyeokTpl) all = Rules.GyeokBuiltin.Concat(GyeokTpl).ToList();   // snapshot (scan tooling appends)
        foreach (var (_, b64) in all)
        {
            var gg = Tpl("gyeok" + b64.GetHashCode(), b64);
            // The name must be wide enough for the glyph plus the 9 gap columns, which also keeps
            // GapBefore inside the image.
            if (nsig.Width < gg.Width + GyeokGap) continue;
            if (!GapBefore(nsig, nsig.Width - gg.Width, GyeokGap)) continue;  // gap BEFORE the sub-match
            // Only the rightmost template-width slice of the name is compared, so the glyph must
            // end the name.
            best = Math.Max(best, SigScore(nsig.Crop(nsig.Width - gg.Width, 0, nsig.Width, 22), gg));
        }
        return best;
    }

    /// <summary>N columns immediately left of x1 with at most one ink pixel each</summary>
    private static bool GapBefore(GrayImage im, int x1, int n)
    {
        for (int x = x1 - n; x < x1; x++)
        {
            int c = 0;
            // Stops as soon as any column holds a second ink pixel; a single stray pixel is
            // tolerated.
            for (int y = 0; y < im.Height; y++) if (im[x, y] > 0 && ++c > 1) return false;
        }
        return true;
    }

    // Line-end templates: (token, width at height 22, PNG base64, IoU threshold). Each is matched against the
    // window that ends at the line's last ink column.
    public static readonly (string Token, int Px, string B64, double Thr)[] Tpls =
    {
        ("fail", 250, "iVBORw0KGgoAAAANSUhEUgAAAPoAAAAWAQAAAADBEbxpAAABHElEQVR4Xo2SPU7DQBCFv11bXjqcLgUSV8gJ0HITU3EGKpsLUIfbBIkixwip6HAqCLIyaPbHJiBFeZVn9/m9tzMDZuDS1FBVgAFcP6eiwhbyQoISApQAmaCl1YOFB2bPXSTVlVIyyvHr4x6QVG7HY4tIHyrfNFCqFnCX1BIWtzlDtFADDakZJot4SZBzD19Po4mGPFKIEbOCxQncgBHZYFauw8VMCZZhDa8gdudhNXR8/74Ptv6fxbUcokUfG3UKlk9ZBUIr49vf30z6sT5HYR8HxKMFJyrjm3IaxhkZ8izaA+ytCUEK2Ux9OA0dXo3ThQlz1DxmtiyZO9kWssOHDBfHKn9KasLKtUNSuMI6WYZlyysXUeRGVSU0WfQHKYVCLi2LzEkAAAAASUVORK5CYII=", 0.6),
        ("ok", 130, "iVBORw0KGgoAAAANSUhEUgAAAIIAAAAWAQAAAAAkj3kFAAAAuElEQVR4XnWQMQ6CQBRE3y4ELIhY0sERLKmUo+ANLKkM3sAbmHgSuMnqCYiVxsgaFtAV4xRbzMzPzCyxykO1xMNDOrqmQw4jgwCZRSRBRWTEDtK8GZcJA5typFxAAUc86ypU+BTvsyELk26y4soSTdb1h2lK1ppYt721GfrY6BrWe86ir8rijwcO7mfYYLbQrQCcx33+td1CJnct8rR9ikRohW6G/xGTIXnKzF8VRu21PA0CX99G5gXtSyUHcwPEtAAAAABJRU5ErkJggg==", 0.75),
        ("miss", 54, "iVBORw0KGgoAAAANSUhEUgAAADYAAAAWAQAAAACjklJGAAAAbElEQVR4Xk2Nuw2AMBBDH6dIUKTJBtmBAcgobAKjHVIGYQgKKoKOS4Eb25I/CLrVNSIoYY2C4USeTyDTTjJmd092vk/nHD0IpFCixdKofSfD0jT9d4/Bopf/ZGRpJib3BKtstfQ+MDclFKTfvMDSFTJfj/a7AAAAAElFTkSuQmCC", 0.7),
        ("buffon", 179, "iVBORw0KGgoAAAANSUhEUgAAALMAAAAWAQAAAACjvpADAAAA6UlEQVR4XmWRQW7DIBREH19OzaJS6K6LSuUgkcJxcoTuQm6So1ApB3FOULKzJcdU4NiN3WEDM8P/w4d9cHVj6xSxGpWXT01Avh2dpdsYZpwsSDC865GKvMyaPHY9YOj+8W8QwLhJmPw/cIYY1rxz6KjCx193HNhyzO1zTk9A9oG6ocbIVLJALoH+TEccnkqA4Ln7UmXw25RGcYcsbYv8x6K1fN2UGoXLnH+NCjgpPpsklmuq7g/DItwTCr8N103ZpHY9hxWsDD3cyhgPB5QmRY5tftcamhIGnGCpeBVRqQfl81dk/ygvb/4C8StAOPqlx1EAAAAASUVORK5CYII=", 0.75),
        ("buffoff", 157, "iVBORw0KGgoAAAANSUhEUgAAAJ0AAAAWAQAAAADyKqNgAAAA70lEQVR4Xm2PQU7DMBBF3zRVY6RIvgH1EbgASo8CO44ACyQvOQI7WHKMLLvoghvgnoBWqoQrOR3kkIS24MVI/jPz/nw0NnVwVoNEY3UF85cANDhncGC4qkD8zSSLRcPJm+RfuzgTnafuBufqh9YUWDuX6+0b7xWoz+uLgVn6FTATf8R8bf3uB9CJUGojz4kCeDjc9+LXI9zBNaBicD7VMRtdlk8FGTquAwfQ4Sbnf+MYqnxv6Jl/Y1oNtaZSY8y9vbhxMg3DkS7mVly4iDMxRbsD+7n+lzn92C9PXbYyxDxzF9MLYjdoAqvNEXMz5vkGwjJMJPNSlHUAAAAASUVORK5CYII=", 0.75),
    };

    /// <summary>
    /// Width and image of the tail that a buffon line needs as confirmation; used only by the
    /// second pass in ReadLines.
    /// </summary>
    public static readonly (int Px, string B64) PaTail =
        (145, "iVBORw0KGgoAAAANSUhEUgAAAJEAAAAWAQAAAADoFkPuAAAAz0lEQVR4XnWPQU4DMQxFnzMR7SJ0egSO4BtMFhwLiXbXBWeCCLGHI8wRplIXI5SpUTKqStHghWN/2c8/WI7doK0NjGFlHzyPABHVgEJg64vgSmoS9KUA4W7WpjgLgPGN00SXStfarjyFpykqGtjyEOCWV7GPdf8Xr59ivmrQWM+hXF2Z7SpgjhHePPvXdzQ9dVmBTfMiVGDl/Q1NV8MeL3ZenCu7rQ2d5cZyBpP14lzxchT9uj85CWJZzuaW7vrP6daJLPtzcvmd2IBl/vH3AylHQ1+XgB6wAAAAAElFTkSuQmCC");

    // ── line reader ──
    public static List<LineInfo> ReadLines(RgbImage reg)
    {
        var m = TextMask(reg);
        int w = m.Width;
        var rowMean = m.ResizeBox(1, m.Height).Data;       // per-row mean ink
        // With w=255 the gate is 2, so a row needs the mean of about two fully inked pixels; for
        // any w above 510 the gate stays at 1.
        int gate = Math.Max(1, (int)(510.0 / w));         // a floor of 2.0 in 255-sum units
        // rows with ink form bands; a band of at least 9 rows is a line
        var bands = new List<(int a, int b)>();
        int? rs = null;
        // Running y one step past the last row closes a band that reaches the bottom edge.
        for (int y = 0; y <= m.Height; y++)
        {
            bool ink = y < m.Height && rowMean[y] >= gate;
            if (ink && rs == null) rs = y;
            else if (!ink && rs != null)
            {
                if (y - rs.Value >= 9) bands.Add((rs.Value, y - 1));
                rs = null;
            }
        }
        // drop bands far from the median height
        if (bands.Count >= 3)
        {
            var heights = bands.Select(x => x.b - x.a + 1).OrderBy(x => x).ToList();
            // Upper median, e.g. heights 18,20,21,40 give 21, and only bands from 14.7 to 27.3
            // rows are kept. With fewer than 3 bands nothing is filtered.
            int med = heights[heights.Count / 2];
            bands = bands.Where(x => 0.7 * med <= x.b - x.a + 1 && x.b - x.a + 1 <= 1.3 * med).ToList();
        }

        var result = new List<LineInfo>();
        foreach (var (a, b) in bands)
        {
            int hLine = b - a + 1;
            var rmask = m.Crop(0, a, w, b + 1);
            var lcols = rmask.ResizeBox(w, 1).Data;
            int x0 = -1, x1 = -1;
            // x0 and x1 are the first and last columns of the band that hold any ink; a band whose
            // crop has no ink is skipped.
            for (int x = 0; x < w; x++) if (lcols[x] > 0) { if (x0 < 0) x0 = x; x1 = x; }
            if (x0 < 0) continue;
            var info = new LineInfo { Height = hLine, TextWidth = x1 - x0, Top = a, Bottom = b, Right = x1 };
            // The text is squeezed to 32x6 regardless of its width, so the signature describes
            // shape, not length.
            info.Sig = rmask.Crop(x0, 0, x1 + 1, hLine).ResizeBox(32, 6).Data;
            // Candidate counting: EVERY applicable template scores, not just the winner.
            double u = hLine / 22.0;
            double bestPrim = 0.0;
            string? winner = null;
            foreach (var (name, wid, b64, thr) in Tpls)
            {
                var tpl = Tpl(name, b64);
                double tu = tpl.Ink();
                // Template width scaled to the line height; if that window would start left of
                // column 0, the template gets no score entry at all.
                int sw = Math.Max(20, (int)(wid * u));
                if (x1 + 1 - sw < 0) continue;
                (double, GrayImage?) eval(int dx)         // jitter robustness
                {
                    int px = x1 + 1 + dx;
                    // Rejects shifts that would push the window past either edge of the mask.
                    if (px - sw < 0 || px > w) return (0, null);
                    var cand = m.Crop(px - sw, a, px, b + 1).ResizeBox(wid, 22).Threshold(127);
                    double inter = GrayImage.InkOfMultiply(tpl, cand);
                    double den = tu + cand.Ink() - inter;
                    return (den != 0 ? inter / den : 0, cand);
                }
                var (os, ocb) = eval(0);
                // Jitter is tried only for middling scores; clear misses and near-perfect matches
                // are evaluated once.
                if (os is < 0.9 and > 0.3)
                {
                    // also compare at the line's right edge ± 1-2px (render wobble)
                    foreach (int dx in new[] { -2, -1, 1, 2 })
                    {
                        var (js, jcand) = eval(dx);
                        if (js > os) { os = js; ocb = jcand; }
                    }
                }
                // Strictly greater than the threshold; among hits the highest score wins, and ties
                // keep the earlier template in Tpls.
                bool hit = os > thr;
                if (name == "ok" && !hit && os >= 0.5 && ocb != null)
                {
                    // head bypass: ONLY for the ok template, on a line already at ok-tail score ≥0.5.
                    double head = HeadScore(ocb, tpl); info.Scores["head"] = R2(head);
                    // Lifting the score just above the ok threshold makes it a hit, so it can
                    // still lose to another template that scores higher.
                    if (head >= 0.72) { hit = true; os = Math.Max(os, thr + 0.01); }
                }
                info.Scores[name] = R2(os);               // rounded → candidate counts are order-robust
                if (hit && os > bestPrim) { bestPrim = os; winner = name; }
            }
            if (winner == "ok")
            {
                // leftover name region: the line's text left of the scaled ok window, cropped to its ink
                // and normalized to height 22.
                // 130 is the ok template width, so this cuts off exactly the scaled ok window and
                // leaves the name; the crop is at least 2 columns wide.
                int dscan = Math.Max(20, (int)(130 * u));
                var chk = m.Crop(x0, a, Math.Max(x0 + 2, x1 + 1 - dscan), b + 1);
                var bb = chk.GetBBox();
                if (bb != null)
                {
                    chk = chk.Crop(bb.Value.x0, bb.Value.y0, bb.Value.x1, bb.Value.y1);
                    // Keeps the aspect ratio at height 22, e.g. a 40px-wide name on a 20px line
                    // becomes 44 wide.
                    var nw = Math.Max(1, (int)Math.Round(chk.Width * 22.0 / hLine));  // px→height scale
                    info.NameSig = chk.ResizeBox(nw, 22).Threshold(90);
                }
                bool gyeokActive;
                // The gyeok check is skipped entirely when neither the built-in list nor GyeokTpl
                // holds any templates.
                lock (GyeokTpl) gyeokActive = Rules.GyeokBuiltin.Count > 0 || GyeokTpl.Count > 0;
                if (gyeokActive && info.NameSig != null)
                {
                    // a name ending in the gyeok glyph turns the ok line into a gyeok line
                    double gy = GyeokScore(info.NameSig);
                    info.Scores["gyeok"] = R2(gy);
                    // Below 0.8 the line stays "ok", but its gyeok score is still recorded.
                    if (gy >= 0.8) winner = "gyeok";
                }
            }
            info.Kind = winner;
            // Checked after the gyeok override, so a line reclassified as gyeok gets no FailCrop.
            if (winner is "fail" or "ok") info.FailCrop = rmask.Crop(x0, 0, x1 + 1, hLine);
            result.Add(info);
        }

        // A buffon line stands only with the paid-raid tail on its own line, left of the buffon window, or at the
        // end of the line above (wrapped line); otherwise its kind is cleared.
        for (int ti = 0; ti < result.Count; ti++)
        {
            var L = result[ti];
            if (L.Kind != "buffon") continue;
            bool tailOk = false;
            int a2 = L.Top, b2 = L.Bottom, x2 = L.Right;
            int lh = b2 - a2 + 1;
            // 179 is the width of the buffon template, e.g. with lh=22 and Right=400 the window
            // starts at 222 and the run search stops before column 220.
            int sw2 = (int)(179 * lh / 22.0);             // scaled buffon window width
            int txStart = x2 + 1 - sw2;
            int rwx = Math.Max(1, txStart - 2);           // text run ends before the window start - 2
            var runm = m.Crop(0, a2, rwx, b2 + 1).ResizeBox(rwx, 1).Data;
            int runEnd = -1;
            // Keeps the rightmost ink column left of the window, which is the end of the text
            // before the buffon part.
            for (int x = 0; x < rwx; x++) if (runm[x] > 0) runEnd = x;
            // The run must end beyond the scaled PaTail width so a full tail window fits left of
            // it.
            if (runEnd >= 0 && runEnd > PaTail.Px * lh / 22.0)
                tailOk = TailScore(m, a2, b2, runEnd, PaTail.Px, PaTail.B64) >= 0.7;
            if (!tailOk && ti > 0)                        // wrapped continuation line: evidence one line up
            {
                var prev = result[ti - 1];
                // Uses the previous line's right edge whatever kind that line has, so this check
                // must wait until every line is read.
                tailOk = TailScore(m, prev.Top, prev.Bottom, prev.Right, PaTail.Px, PaTail.B64) >= 0.7;
            }
            // Only Kind is cleared; the line's scores and signatures stay as computed.
            if (!tailOk) L.Kind = null;
        }
        return result;
    }

    private static double R2(double v) => Math.Round(v, 2);  // banker's rounding to two decimals
}
