/*
 * Reads a number followed by the 「초」 glyph from a binarized text line by matching bit templates on
 * a grid of cells of size s pixels, where s is estimated from the line height. Read tries scales
 * around that estimate, ReadAt walks glyph by glyph from the left edge, and Fit searches sub-pixel
 * offsets for a unique best template. Orphans penalises ink that the sampled grid does not
 * explain. GrayImage and RgbImage are row-major byte buffers with cropping, filtering, box
 * resampling and PNG/Base64 conversion through System.Drawing.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace Misazo;

public static class FailNum
{
    /// <summary>
    /// NY is the template grid height: 10 glyph rows plus one blank row above and one below. Digits
    /// are matched over DW columns and 「초」 over CW columns; index SymCho selects the 「초」 template.
    /// </summary>
    const int DW = 6, CW = 12, GH = 10, NY = 12, MaxDigits = 4, SymCho = 10;
    /// <summary>
    /// A winning glyph must cost at most OkCost, and any other glyph costing less than RivalCost
    /// makes the read ambiguous.
    /// </summary>
    const int OkCost = 1, RivalCost = 6;
    /// <summary>
    /// Bounds on the cell size s in pixels; Read rejects lines whose estimated s falls outside
    /// them.
    /// </summary>
    const double MinScale = 1.6, MaxScale = 6.0;

    /// <summary>
    /// Each digit is 10 rows of 5 columns, with '#' marking ink. Bits packs them so the sixth
    /// column of the digit mask stays blank and must be empty in the image.
    /// </summary>
    static readonly string[][] DigitRows = {
".###.|#...#|#...#|#...#|#...#|#...#|#...#|#...#|#...#|.###.".Split('|'),
"..#..|.##..|..#..|..#..|..#..|..#..|..#..|..#..|..#..|..#..".Split('|'),
".###.|#...#|#...#|....#|...#.|..#..|.#...|#....|#....|#####".Split('|'),
".###.|#...#|#...#|....#|..##.|....#|....#|#...#|#...#|.###.".Split('|'),
"...#.|..##.|..##.|.#.#.|.#.#.|#..#.|#..#.|#####|...#.|...#.".Split('|'),
"#####|#....|#....|#....|####.|#...#|....#|....#|#...#|.###.".Split('|'),
".###.|#...#|#....|#....|####.|#...#|#...#|#...#|#...#|.###.".Split('|'),
"#####|#...#|#...#|....#|...#.|...#.|..#..|..#..|..#..|..#..".Split('|'),
".###.|#...#|#...#|#...#|.###.|#...#|#...#|#...#|#...#|.###.".Split('|'),
".###.|#...#|#...#|#...#|#...#|.####|....#|....#|#...#|.###.".Split('|'),
    };
    static readonly string[] ChoRows = ".....###....|............|...#######..|......#.....|.....#.#....|....#...#...|..##.....#..|......#.....|......#.....|.##########.".Split('|');

    /// <summary>
    /// Row i goes into t[i + 1] and column j into bit j, leaving t[0] and t[11] as empty margins.
    /// </summary>
    static int[] Bits(string[] rows)
    {
        var t = new int[NY];
        for (int i = 0; i < rows.Length; i++)
            for (int j = 0; j < rows[i].Length; j++)
                if (rows[i][j] == '#') t[i + 1] |= 1 << j;
        return t;
    }
    /// <summary>
    /// Indices 0–9 are the digits and index SymCho is 「초」.
    /// </summary>
    static readonly int[][] Tpl = DigitRows.Select(Bits).Append(Bits(ChoRows)).ToArray();
    public static string[] Glyph(int sym) => sym == SymCho ? ChoRows : DigitRows[sym];

    /// <summary>
    /// 숫자 뒤에 「초」가 오는 글 줄을 읽는다. 못 읽으면 (그 까닭을 <paramref name="dbg"/>에) null.
    /// </summary>
    public static int? Read(GrayImage mask, Action<string>? dbg = null)
    {
        // Pixel (x, y) is at Data[y * w + x]; the same layout is used for the bool mask below.
        int w = mask.Width, h = mask.Height;
        // Example: h = 21 gives s0 = 21.9 / 11 ≈ 1.99. h = 16 gives 1.54, and h = 66 gives 6.08;
        // both are rejected below.
        double s0 = (h + 0.9) / 11;
        if (s0 is < MinScale or > MaxScale || w < 3 * s0)
        {
            dbg?.Invoke($"  못 씀 글 숫자를 못 읽음: 줄 크기({w}×{h})가 읽을 수 있는 범위 밖");
            return null;
        }
        // A pixel counts as ink only above 127.
        var on = new bool[w * h];
        for (int i = 0; i < on.Length; i++) on[i] = mask.Data[i] > 127;

        var why = "";
        for (int pass = 0; pass <= 24; pass++)      // 바른 크기를 먼저, 그 둘레를 0.6%씩 안쪽·밖으로
        {
            // step runs 0, 1, −1, 2, −2, …, 12, −12, so scales from 0.928·s0 to 1.072·s0 are
            // tried, nearest first, and the first success wins.
            int step = (pass + 1) / 2 * (pass % 2 == 1 ? 1 : -1);
            int? val = ReadAt(on, w, h, s0 * (1 + 0.006 * step), out var why1);
            if (val != null) return val;
            // Only the failure at the nominal scale is reported.
            if (pass == 0) why = why1;
        }
        dbg?.Invoke("  못 씀 글 숫자를 못 읽음: " + why);
        return null;
    }

    static int? ReadAt(bool[] on, int w, int h, double s, out string why)
    {
        why = "";
        // The first glyph is searched for near the left edge. gy is the y of the glyph's top ink
        // row.
        double xLo = -2.2 * s, xHi = 0.6 * s, yLo = -0.8 * s, yHi = 1.6 * s;
        int n = 0;
        for (int k = 0; ; k++)
        {
            var f = Fit(on, w, h, s, xLo, xHi, yLo, yHi, k == 0, out var why1);
            if (f == null) { why = $"{k + 1}번째 글자: {why1}"; return null; }
            if (f.Value.sym == SymCho)
            {
                // 「초」 바로 뒤 띠에 잉크가 있으면 읽지 않는다.
                int l = (int)Math.Ceiling(f.Value.x0 + 11.5 * s - 0.5),
                    r = (int)Math.Ceiling(f.Value.x0 + 17 * s - 0.5);
                // Scans the columns whose pixel centres lie from x0 + 11.5s up to x0 + 17s, across
                // the full line height.
                for (int x = Math.Max(0, l); x < Math.Min(w, r); x++)
                    for (int y = 0; y < h; y++)
                        if (on[y * w + x])
                        { why = "「초」 바로 뒤가 띄어쓰기가 아님"; return null; }
                // The first fit never allows 「초」, so a success always has at least one digit.
                return n;
            }
            // After MaxDigits digits the next glyph must be 「초」, so at most 9999 is returned and n
            // cannot overflow.
            if (k == MaxDigits) { why = $"숫자가 {MaxDigits}자리를 넘음"; return null; }
            n = n * 10 + f.Value.sym;
            // The next glyph must start 5s to 7s after this one, with its top within ±0.6s.
            xLo = f.Value.x0 + 5 * s; xHi = f.Value.x0 + 7 * s;
            yLo = f.Value.gy - 0.6 * s; yHi = f.Value.gy + 0.6 * s;
        }
    }

    /// <summary>범위 안 모든 (시작 x, 윗선 y)에 대해 견본과 가장 잘 맞는 글리프와 그 평균 자리. 맞는 것이 하나로 갈리지 않으면 null.</summary>
    static (int sym, double x0, double gy)? Fit(bool[] on, int w, int h, double s,
        double xLo, double xHi, double yLo, double yHi, bool first, out string why)
    {
        // Both offsets step by 0.06 cells. For example, at s = 2 a window of width 2.8s (5.6 px)
        // gives about 47 x positions.
        double dx = s * 0.06;
        // The first glyph may only be a digit, so the 「초」 template is left out of the search.
        int nc = first ? SymCho : Tpl.Length;
        int[] best = new int[nc];
        Array.Fill(best, int.MaxValue);
        double[] sgx = new double[nc], sgy = new double[nc];
        int[] cnt = new int[nc];
        int[] rows = new int[NY];
        int[] strip = new int[h];

        for (double x0 = xLo; x0 <= xHi + 1e-9; x0 += dx)
        {
            Array.Clear(strip);                     // x0부터 12칸의 세로 띠: 행마다 잉크가 있는 열의 비트
            for (int col = 0; col < CW; col++)
            {
                // Each cell column is sampled at the image column under its centre. Columns
                // outside the image read as blank.
                int x = (int)Math.Floor(x0 + (col + 0.5) * s);
                if (x < 0 || x >= w) continue;
                for (int row = 0; row < h; row++) if (on[row * w + x]) strip[row] |= 1 << col;
            }
            for (double gy = yLo; gy <= yHi + 1e-9; gy += dx)
            {
                // Template row 1 starts at gy, so the grid top is one cell higher.
                double top = gy - s;
                for (int r = 0; r < NY; r++)
                {
                    // Rows beyond the image read as empty, which is why the template margin rows
                    // must be empty too.
                    int iy = (int)Math.Floor(top + (r + 0.5) * s);
                    rows[r] = iy >= 0 && iy < h ? strip[iy] : 0;
                }
                for (int tp = 0; tp < nc; tp++)
                {
                    // Only the template's own width is compared: 6 bits for a digit, 12 for 「초」.
                    int full = tp == SymCho ? 4095 : 63;
                    int mi = 0;
                    var t = Tpl[tp];
                    for (int r = 0; r < NY && mi <= 1; r++)
                        mi += BitOperations.PopCount((uint)((rows[r] & full) ^ t[r]));
                    if (mi > 1) continue;
                    // A mismatched cell weighs 4 and each unexplained ink pixel weighs 1.
                    int bad = mi * 4 + Orphans(on, w, h, s, x0, top, tp == SymCho ? CW : DW, rows, first);
                    if (bad > best[tp]) continue;
                    // Positions tying at the lowest cost are averaged, which centres the result
                    // among equally good offsets.
                    if (bad < best[tp]) { best[tp] = bad; sgx[tp] = sgy[tp] = 0; cnt[tp] = 0; }
                    sgx[tp] += x0; sgy[tp] += gy; cnt[tp]++;
                }
            }
        }
        int bi = 0;
        // Ties go to the lower index.
        for (int i = 1; i < nc; i++) if (best[i] < best[bi]) bi = i;
        // With OkCost = 1 the winner must match every cell and leave at most one unexplained
        // pixel, because a single mismatch already costs 4.
        if (best[bi] > OkCost) { why = first ? "숫자 견본과 맞지 않음" : "숫자도 「초」도 아님"; return null; }
        // A rival costs under 6: an exact match with up to 5 unexplained pixels, or one mismatch
        // with at most one.
        for (int i = 0; i < nc; i++)
            if (i != bi && best[i] < RivalCost)
            { why = Name(bi) + "·" + Name(i) + " 둘 다 비슷하게 맞아 버림"; return null; }
        why = "";
        // cnt[bi] is at least 1 here, because best[bi] was lowered from int.MaxValue.
        return (bi, sgx[bi] / cnt[bi], sgy[bi] / cnt[bi]);
    }
    static string Name(int k) => k == SymCho ? "초" : k.ToString();

    /// <summary>격자 밖이거나 글리프(<paramref name="rows"/>)가 비운 칸에 떨어지는 잉크 픽셀 수.</summary>
    static int Orphans(bool[] on, int w, int h, double s, double x0, double top, int nx, int[] rows, bool first)
    {
        // For the first glyph the scan starts at x = 0, so any ink left of the number is
        // penalised. Later glyphs start at the first pixel whose centre is at or past x0.
        int xl = first ? 0 : Math.Max(0, (int)Math.Ceiling(x0 - 0.5));
        // The scan stops at pixels whose centre reaches x0 + (nx − 0.5)s, leaving the last half
        // cell unchecked.
        int xr = Math.Min(w, (int)Math.Ceiling(x0 + (nx - 0.5) * s - 0.5));
        int bad = 0;
        for (int y = 0; y < h; y++)
        {
            // The whole image height is scanned, so ink above or below the grid always counts.
            int r = (int)Math.Floor((y + 0.5 - top) / s);
            int fill = r >= 0 && r < NY ? rows[r] : 0;
            for (int x = xl; x < xr; x++)
                if (on[y * w + x])
                {
                    int c = (int)Math.Floor((x + 0.5 - x0) / s);
                    // rows holds the sampled image bits, not the template. The count is of ink
                    // pixels that lie outside the grid or in a cell whose centre sample was blank.
                    if (c < 0 || c >= nx || (fill >> c & 1) == 0) bad++;
                }
        }
        return bad;
    }

}

/// <summary>
/// Holds one byte per pixel, row-major, in Data of length Width·Height.
/// </summary>
public sealed class GrayImage
{
    /// <summary>
    /// Resize weights are fixed-point with 22 fractional bits, so a weight of 1.0 is 4194304.
    /// </summary>
    const int PrecisionBits = 22;

    public int Width { get; }
    public int Height { get; }
    public byte[] Data { get; }

    /// <summary>
    /// A supplied array is stored as-is and must hold at least w·h bytes.
    /// </summary>
    public GrayImage(int w, int h, byte[]? data = null)
    {
        Width = w; Height = h;
        Data = data ?? new byte[w * h];
    }
    public byte this[int x, int y] { get => Data[y * Width + x]; set => Data[y * Width + x] = value; }

    public GrayImage Crop(int x0, int y0, int x1, int y1)
    {
        // Pixels outside the source stay 0. Reversed bounds give an empty image.
        int w = Math.Max(0, x1 - x0), h = Math.Max(0, y1 - y0);
        var dst = new GrayImage(w, h);
        for (int dy = 0; dy < h; dy++)
        {
            int sy = y0 + dy;
            if (sy < 0 || sy >= Height) continue;
            for (int dx = 0; dx < w; dx++)
            {
                int sx = x0 + dx;
                if (sx < 0 || sx >= Width) continue;
                dst.Data[dy * w + dx] = Data[sy * Width + sx];
            }
        }
        return dst;
    }

    public GrayImage Threshold(int thr)
    {
        var dst = new GrayImage(Width, Height);
        // Strictly greater than thr becomes 255; everything else becomes 0.
        for (int i = 0; i < Data.Length; i++) dst.Data[i] = Data[i] > thr ? (byte)255 : (byte)0;
        return dst;
    }

    public double Ink()
    {
        long s = 0;
        foreach (var v in Data) s += v;
        // Returns the sum in units of full-white pixels. For a 0/255 mask this is the count of on
        // pixels.
        return s / 255.0;
    }

    public static double InkOfMultiply(GrayImage a, GrayImage b)
    {
        long s = 0;
        // Each product is divided by 255 and truncated per pixel. b needs at least a's pixel
        // count.
        for (int i = 0; i < a.Data.Length; i++) s += a.Data[i] * b.Data[i] / 255;
        return s / 255.0;
    }

    public (int x0, int y0, int x1, int y1)? GetBBox()
    {
        int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                if (Data[y * Width + x] != 0)
                {
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
        // The right and bottom edges are exclusive. Returns null when every pixel is 0.
        return maxX < 0 ? null : (minX, minY, maxX + 1, maxY + 1);
    }

    /// <summary>
    /// A 3×3 maximum (dilation). Neighbours past the edge are clamped to the border pixel.
    /// </summary>
    public GrayImage Max3()
    {
        var dst = new GrayImage(Width, Height);
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
            {
                byte m = 0;
                for (int dy = -1; dy <= 1; dy++)
                {
                    int yy = Math.Clamp(y + dy, 0, Height - 1);
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int xx = Math.Clamp(x + dx, 0, Width - 1);
                        byte v = Data[yy * Width + xx];
                        if (v > m) m = v;
                    }
                }
                dst.Data[y * Width + x] = m;
            }
        return dst;
    }

    /// <summary>
    /// A 3×3 minimum (erosion), with the same edge clamping as Max3.
    /// </summary>
    public GrayImage Min3()
    {
        var dst = new GrayImage(Width, Height);
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
            {
                byte m = 255;
                for (int dy = -1; dy <= 1; dy++)
                {
                    int yy = Math.Clamp(y + dy, 0, Height - 1);
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int xx = Math.Clamp(x + dx, 0, Width - 1);
                        byte v = Data[yy * Width + xx];
                        if (v < m) m = v;
                    }
                }
                dst.Data[y * Width + x] = m;
            }
        return dst;
    }

    /// <summary>
    /// Overwrites pixels with src placed at (dx, dy) and drops any part that falls outside this
    /// image.
    /// </summary>
    public void Paste(GrayImage src, int dx, int dy)
    {
        for (int sy = 0; sy < src.Height; sy++)
        {
            int y = sy + dy;
            if (y < 0 || y >= Height) continue;
            for (int sx = 0; sx < src.Width; sx++)
            {
                int x = sx + dx;
                if (x < 0 || x >= Width) continue;
                Data[y * Width + x] = src.Data[sy * src.Width + sx];
            }
        }
    }

    /// <summary>
    /// Builds box-filter taps for each output pixel. bounds holds (first input index, tap count)
    /// pairs and coeffs holds size slots per output.
    /// </summary>
    static (int[] bounds, int[] coeffs, int size) Coeffs(int inSize, int outSize)
    {
        double scale = (double)inSize / outSize;
        double filterScale = scale < 1 ? 1 : scale; // 축소에서는 필터를 넓혀 전부 모아 곱한다
        double supportPre = 0.5 * filterScale;
        // Example: 6→2 gives scale 3, support 1.5 and size 5. Upscaling always gives size 3.
        int size = (int)Math.Ceiling(supportPre) * 2 + 1;
        var b = new int[outSize * 2];
        var c = new int[outSize * size];
        var w = new double[size];
        for (int i = 0; i < outSize; i++)
        {
            // This is the output pixel centre in input coordinates; for 6→2, output 0 maps to 1.5.
            double center = (i + 0.5) * scale;
            double ww = 0;
            double ss = 1 / filterScale;
            // For 6→2, output 0 covers input pixels 0 to 2 and output 1 covers 3 to 5.
            int lo = (int)(center - supportPre + 0.5);
            if (lo < 0) lo = 0;
            int hi = (int)(center + supportPre + 0.5);
            if (hi > inSize) hi = inSize;
            hi -= lo;
            for (int j = 0; j < hi; j++)
            {
                double ff = (j + lo - center + 0.5) * ss;
                // An input pixel gets weight 1 when its centre lies in the half-open box (−0.5,
                // 0.5] around the output centre, measured in filter units.
                double val = ff > -0.5 && ff <= 0.5 ? 1 : 0;
                w[j] = val; ww += val;
            }
            for (int j = 0; j < hi; j++)
            {
                double val = ww != 0 ? w[j] / ww : w[j];
                // Weights are normalised to sum to 1 and rounded half away from zero. Three equal
                // taps each get 1398101.
                c[i * size + j] = val < 0 ? (int)(-0.5 + val * (1 << PrecisionBits)) : (int)(0.5 + val * (1 << PrecisionBits));
            }
            for (int j = hi; j < size; j++) c[i * size + j] = 0;
            b[i * 2] = lo; b[i * 2 + 1] = hi;
        }
        return (b, c, size);
    }

    /// <summary>
    /// Drops the 22 fraction bits and clamps to 0–255. Clamping is needed because rounded weights
    /// can sum slightly above 1.
    /// </summary>
    static byte Clip8(int v) => v >= 1 << (PrecisionBits + 8) ? (byte)255 : v <= 0 ? (byte)0 : (byte)(v >> PrecisionBits);

    public GrayImage ResizeBox(int w, int h)
    {
        // Returns a copy, never this instance.
        if (w == Width && h == Height) return new GrayImage(w, h, (byte[])Data.Clone());

        GrayImage tmp = this;
        // Resizes width first and then height. When only the height changes, tmp is still this,
        // whose width already equals w.
        if (w != Width)
        {
            var (bds, cf, sz) = Coeffs(Width, w);
            var t = new GrayImage(w, Height);
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int lo = bds[x * 2], cnt = bds[x * 2 + 1];
                    // Adds half a unit so that the shift in Clip8 rounds to nearest.
                    int ss = 1 << (PrecisionBits - 1);
                    for (int j = 0; j < cnt; j++) ss += Data[y * Width + j + lo] * cf[x * sz + j];
                    t.Data[y * w + x] = Clip8(ss);
                }
            }
            tmp = t;
        }
        if (h != Height)
        {
            var (bds, cf, sz) = Coeffs(Height, h);
            var dst = new GrayImage(w, h);
            for (int y = 0; y < h; y++)
            {
                int lo = bds[y * 2], cnt = bds[y * 2 + 1];
                for (int x = 0; x < w; x++)
                {
                    int ss = 1 << (PrecisionBits - 1);
                    for (int j = 0; j < cnt; j++) ss += tmp.Data[(j + lo) * w + x] * cf[y * sz + j];
                    dst.Data[y * w + x] = Clip8(ss);
                }
            }
            tmp = dst;
        }
        return tmp;
    }

    public static GrayImage FromPngBase64(string b64)
    {
        // Throws if the string is not valid Base64 or the bytes are not an image that Bitmap can
        // read.
        using var ms = new MemoryStream(Convert.FromBase64String(b64));
        using var bmp = new System.Drawing.Bitmap(ms);
        return FromBitmapL(bmp);
    }

    public static GrayImage FromBitmapL(System.Drawing.Bitmap bmp)
    {
        var rgb = RgbImage.FromBitmap(bmp);
        var g = new GrayImage(rgb.Width, rgb.Height);
        for (int i = 0; i < g.Data.Length; i++)
        {
            int r = rgb.Data[i * 3], gr = rgb.Data[i * 3 + 1], bl = rgb.Data[i * 3 + 2];
            // The weights sum to 65536; adding 0x8000 before the shift rounds to nearest.
            g.Data[i] = (byte)((r * 19595 + gr * 38470 + bl * 7471 + 0x8000) >> 16);
        }
        return g;
    }

    public string ToPngBase64()
    {
        // Each gray value is written as three equal bytes, so channel order does not matter.
        using var bmp = new System.Drawing.Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, Width, Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        var row = new byte[data.Stride];
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                byte v = Data[y * Width + x];
                row[x * 3] = v;
                row[x * 3 + 1] = v;
                row[x * 3 + 2] = v;
            }
            // The whole stride is copied; the padding bytes past 3·Width come from the zeroed
            // buffer.
            Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, data.Stride);
        }
        bmp.UnlockBits(data);
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return Convert.ToBase64String(ms.ToArray());
    }

}

/// <summary>
/// Holds three bytes per pixel in R, G, B order, row-major.
/// </summary>
public sealed class RgbImage
{
    public int Width { get; }
    public int Height { get; }
    public byte[] Data { get; }

    public RgbImage(int w, int h, byte[]? data = null)
    {
        Width = w;
        Height = h;
        Data = data ?? new byte[w * h * 3];
    }

    public static RgbImage FromBitmap(System.Drawing.Bitmap bmp)
    {
        var image = new RgbImage(bmp.Width, bmp.Height);
        // Redrawing into 32bppArgb with SourceCopy and nearest-neighbour converts any source
        // format to 4 bytes per pixel at 1:1.
        using (var argb = new System.Drawing.Bitmap(bmp.Width, bmp.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
        {
            using (var graphics = System.Drawing.Graphics.FromImage(argb))
            {
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                graphics.DrawImage(bmp, new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height));
            }
            var data = argb.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var row = new byte[bmp.Width * 4];
            for (int y = 0; y < bmp.Height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (int x = 0; x < bmp.Width; x++)
                {
                    int s = (y * bmp.Width + x) * 3;
                    // The locked 32bppArgb bytes are in B, G, R, A order, so they are swapped to
                    // R, G, B and alpha is dropped.
                    image.Data[s] = row[x * 4 + 2];
                    image.Data[s + 1] = row[x * 4 + 1];
                    image.Data[s + 2] = row[x * 4];
                }
            }
            argb.UnlockBits(data);
        }
        return image;
    }

    public static RgbImage Load(string path)
    {
        using var bmp = new System.Drawing.Bitmap(path);
        return FromBitmap(bmp);
    }

    public RgbImage Crop(int x0, int y0, int x1, int y1)
    {
        // Unlike GrayImage.Crop, the width and height are not clamped at zero.
        int w = x1 - x0, h = y1 - y0;
        var result = new RgbImage(w, h);
        for (int y = 0; y < h; y++)
        {
            int sy = y0 + y;
            if (sy < 0 || sy >= Height) continue;
            for (int x = 0; x < w; x++)
            {
                int sx = x0 + x;
                if (sx < 0 || sx >= Width) continue;
                Array.Copy(Data, (sy * Width + sx) * 3, result.Data, (y * w + x) * 3, 3);
            }
        }
        return result;
    }

    public GrayImage ToGray()
    {
        var g = new GrayImage(Width, Height);
        for (int i = 0; i < g.Data.Length; i++)
            g.Data[i] = (byte)((Data[i * 3] * 19595 + Data[i * 3 + 1] * 38470 + Data[i * 3 + 2] * 7471 + 0x8000) >> 16);
        return g;
    }

    public long ContentHash()
    {
        // System.HashCode is seeded per process, so hashes can only be compared within one run.
        var h = new HashCode();
        h.Add(Width);
        h.Add(Height);
        h.AddBytes(Data);
        return h.ToHashCode();
    }

}
