/*
 * Reads a whole number from a capture by masking green pixels, keeping the strongest band of rows,
 * and splitting that band into column runs that become glyphs. Tall, narrow glyphs are read as
 * '1'. Other glyphs are shrunk to 6×8 and matched against the nearest template by L1 distance.
 * Short pieces are not digits but can split the number into groups. The grouping must look like
 * 1–3 digits followed by three-digit groups, or the read fails. Read wraps ReadDigits and converts
 * its string to a long.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Misazo;

/// <summary>자릿수 숫자(HP/마나) 읽기 — 초록 마스크 + 6×8 글리프 템플릿 매칭.</summary>
public static class NumberReader
{
    /// <summary>Python sum()과 같은 부동소수점 합산 — 바닐라 sum()의 원형(CPython float_sum): IEEE 덧셈 보정 항을 사용한다.</summary>
    private static double NeumaierSum(IEnumerable<double> xs)
    {
        // Sums with a correction term c that collects the low-order bits each addition loses, so
        // template distances compare the same whatever order rounding would otherwise favour.
        double s = 0.0, c = 0.0;
        foreach (var x in xs)
        {
            var t = s + x;
            c += Math.Abs(s) >= Math.Abs(x) ? (s - t) + x : (x - t) + s;   // compensated (Neumaier/TwoSum)
            s = t;
        }
        // The correction is added once at the end, and only when it is nonzero and finite.
        if (c != 0.0 && double.IsFinite(c)) s += c;   // 비유한 sum은 c 처리 생략(CPython)
        return s;
    }
    /// <summary>
    /// Expects 3 bytes per pixel, with the first three bytes used as r, g, b. For example,
    /// (20,40,20) passes all three tests (g−r=20, g−b=20, g=40) and becomes 255.
    /// </summary>
    public static GrayImage GreenMask(RgbImage img)
    {
        var m = new GrayImage(img.Width, img.Height);
        var d = img.Data;
        for (int i = 0; i < m.Data.Length; i++)
        {
            int r = d[i * 3], g = d[i * 3 + 1], b = d[i * 3 + 2];
            m.Data[i] = (g - r > 8 && g - b > 10 && g > 25) ? (byte)255 : (byte)0;
        }
        return m;
    }

    /// <summary>
    /// Finds runs of rows that hold mask pixels and keeps only runs at least 5 rows tall. With two
    /// or more runs, it picks one and crops both images to it plus 2 rows of margin.
    /// </summary>
    private static (RgbImage img, GrayImage m) ManaBand(RgbImage img, GrayImage m)
    {
        int w = m.Width, h = m.Height;
        var rows = new int[h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (m.Data[y * w + x] != 0) rows[y]++;
        var bands = new List<(int, int)>();
        int yy = 0;
        while (yy < h)
        {
            if (rows[yy] != 0)
            {
                int y0 = yy;
                while (yy < h && rows[yy] != 0) yy++;
                if (yy - y0 >= 5) bands.Add((y0, yy));
            }
            else yy++;
        }
        // With zero or one band, the images are returned uncropped.
        if (bands.Count <= 1) return (img, m);
        (double s, int y0, int y1) b = default;
        bool has = false;
        foreach (var (y0, y1) in bands)
        {
            double rsum = 0, bsum = 0;
            int npx = w * (y1 - y0);
            for (int y = y0; y < y1; y++)
                for (int x = 0; x < w; x++)
                {
                    int p = (y * w + x) * 3;
                    rsum += img.Data[p];
                    bsum += img.Data[p + 2];
                }
            // The score is the band's mean of channel 2 minus its mean of channel 0 over the full
            // width. The highest score wins, and the first band wins ties.
            double s = bsum / npx - rsum / npx;
            if (!has || s > b.s) { b = (s, y0, y1); has = true; }
        }
        int a = Math.Max(0, b.y0 - 2), z = Math.Min(h, b.y1 + 2);
        return (img.Crop(0, a, w, z), m.Crop(0, a, w, z));
    }

    public static string? ReadDigits(RgbImage img0)
    {
        // Only the cropped mask is used from here on.
        var (_, m) = ManaBand(img0, GreenMask(img0));
        int w = m.Width, h = m.Height;
        var cols = new int[w];
        for (int x = 0; x < w; x++)
            for (int y = 0; y < h; y++)
                if (m.Data[y * w + x] != 0) cols[x]++;
        // Each maximal run of non-empty columns becomes one piece. Its vertical extent is the
        // first and last row with ink inside those columns. y1 is exclusive.
        var parts = new List<(int x0, int x1, int y0, int y1)>();
        int xx = 0;
        while (xx < w)
        {
            if (cols[xx] != 0)
            {
                int x0 = xx;
                while (xx < w && cols[xx] != 0) xx++;
                int y0 = -1, y1 = -1;
                for (int y = 0; y < h; y++)
                {
                    bool any = false;
                    for (int x = x0; x < xx && !any; x++) any = m.Data[y * w + x] != 0;
                    if (any) { if (y0 < 0) y0 = y; y1 = y; }
                }
                parts.Add((x0, xx, y0, y1 + 1));
            }
            else xx++;
        }
        if (parts.Count == 0) return null;
        int maxH = parts.Max(p => p.y1 - p.y0);
        // If the tallest piece is under 6 rows, nothing is readable as a digit.
        if (maxH < 6) return null;
        string digits = "";
        var groups = new List<string> { "" };
        foreach (var (x0, x1, y0, y1) in parts)
        {
            int pw = x1 - x0, ph = y1 - y0;
            // Pieces shorter than 60% of the tallest are skipped. Those at most 45% tall also
            // start a new group, unless the current group is still empty.
            if (ph < maxH * 0.6)
            {
                if (ph <= maxH * 0.45 && groups[groups.Count - 1] != "") groups.Add("");
                continue;
            }
            string ch;
            // For example, a 4×10 piece has ratio 0.4 and becomes '1' without template matching.
            if ((double)pw / ph < 0.5) ch = "1";
            else
            {
                // Pixels are scaled to 0..1 so each of the 48 cells adds at most 1 to the
                // distance.
                double[] d = m.Crop(x0, y0, x1, y1).ResizeBox(6, 8).Data.Select(p => p / 255.0).ToArray();
                (double s, string t)? best = null;
                foreach (var (t, r) in Tp)
                {
                    double s = NeumaierSum(d.Zip(r, (a, b) => Math.Abs(a - b)));
                    // On equal distance, the template whose character sorts lower ordinally wins.
                    // Repeated characters simply give that digit more than one shape.
                    if (best is null || s < best.Value.s || (s == best.Value.s && string.CompareOrdinal(t, best.Value.t) < 0)) best = (s, t);
                }
                // A best distance over 14 rejects the whole number rather than guessing that
                // glyph.
                if (best!.Value.s > 14) return null;
                ch = best.Value.t;
            }
            digits += ch;
            groups[groups.Count - 1] += ch;
        }
        if (digits == "") return null;
        // For example, groups "12","345" are accepted as "12345", while "12","34" or "1234","567"
        // return null.
        if (groups.Count > 1 && groups.Skip(1).Any(g => g.Length != 3 || groups[0].Length < 1 || groups[0].Length > 3)) return null;
        // Leading zeros are dropped, so "007" gives "7" and "000" gives "0".
        string v = digits.TrimStart('0');
        return v == "" ? "0" : v;
    }

    public static long? Read(RgbImage img)
    {
        string? digits = ReadDigits(img);
        // Capping at 18 digits keeps long.Parse from overflowing.
        return digits is null || digits.Length > 18 ? null : long.Parse(digits);
    }

    /// <summary>숫자 글리프 6×8 템플릿. 폭/높이 비가 0.5 미만인 조각은 템플릿 없이 '1'로 본다.</summary>
    private static readonly (string ch, string rows)[] Tpl = {
        ("0", "..##..|.####.|##..##|##..##|##..##|##..##|##..##|.####."),
        ("2", ".###..|#####.|##.##.|...##.|...##.|..##..|.##...|.#####"),
        ("3", ".#####|######|...##.|..##..|.###..|..###.|...##.|#####."),
        ("4", "....##|...###|..####|.##.##|##..##|######|######|....##"),
        ("6", "...###|..###.|.##...|.####.|##..##|##..##|##.###|#####."),
        ("7", ".#####|######|....##|...##.|..##..|.##...|###...|##...."),
        ("9", "..###.|.##.##|##..##|##..##|######|.####.|...##.|.###.."),
        ("8", ".####.|.##.##|.#####|.####.|##.##.|##.##.|##.##.|.###.."),
        ("5", ".#####|.####.|.##...|.####.|...##.|...##.|.###..|###..."),
        ("1", "..##..|####..|####..|..##..|..##..|..##..|.#####|#####."),
        ("2", ".###..|#####.|#..##.|...##.|...#..|.##...|.#####|#####."),
        ("9", "..###.|###.##|##..##|######|.####.|...##.|.###..|###..."),
        ("6", "...###|.####.|.##...|######|##..##|##.###|#####.|.###.."),
        ("0", "..##..|######|##..##|##..##|##..##|##..##|.####.|..##..")
    };
    /// <summary>
    /// Each template is flattened row by row into 48 values, 1.0 for '#' and 0.0 otherwise,
    /// matching the order of the resized crop's Data.
    /// </summary>
    private static readonly (string ch, double[] d)[] Tp =
        Tpl.Select(t => (t.ch, t.rows.Split('|').SelectMany(r => r.Select(ch => ch == '#' ? 1.0 : 0.0)).ToArray())).ToArray();
}
