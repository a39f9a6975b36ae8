/*
 * Reads text lines with the Windows OCR engine. A line mask is enlarged 3× and inverted to dark
 * ink on a white margin, then turned into an opaque BGRA bitmap. The recognized words come back
 * with their bounding boxes. FailSeconds joins the words by x position and turns a minutes/seconds
 * phrase into total seconds. GyeokTail checks for a key phrase, then cuts the name's last word by
 * finding the widest gap in a height-22 name image. The engine is created lazily once and shared
 * by all calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace Misazo;

/// <summary>Windows 내장 OCR(WinRT)로 텍스트 줄을 읽는다 — 대기 시간 판정(FailSeconds)과 이름 끝부분 추출(GyeokTail).</summary>
public static class Ocr
{
    public record Word(string T, double X, double Y, double W, double H);

    private static OcrEngine? _eng;
    private static bool _tried;

    private static OcrEngine? Engine()
    {
        // _tried makes creation happen only once, so a failed or null engine is never retried.
        if (!_tried)
        {
            _tried = true;
            // Korean is tried first, then the user profile languages.
            try { _eng = OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("ko")) ?? OcrEngine.TryCreateFromUserProfileLanguages(); }
            catch { _eng = null; }
        }
        return _eng;
    }

    public static List<Word>? Words(GrayImage maskLine)
    {
        // Each mask pixel becomes a 3×3 block, with a 24-pixel white border on every side.
        int dw = maskLine.Width * 3 + 48, dh = maskLine.Height * 3 + 48;
        var img = new GrayImage(dw, dh);
        Array.Fill(img.Data, (byte)255);
        for (int y = 0; y < maskLine.Height * 3; y++)
            for (int x = 0; x < maskLine.Width * 3; x++)
                img[x + 24, y + 24] = (byte)(255 - maskLine[x / 3, y / 3]);
        return Recognize(img);
    }

    /// <summary>인식 단어 목록. null=사용 불가/실패.</summary>
    public static List<Word>? Recognize(GrayImage img)
    {
        var eng = Engine();
        if (eng is null) return null;
        int w = img.Width, h = img.Height;
        var px = new byte[w * h * 4];
        // Every gray value is copied into B, G and R, with alpha fixed at 255.
        for (int i = 0; i < w * h; i++) { px[i * 4] = px[i * 4 + 1] = px[i * 4 + 2] = img.Data[i]; px[i * 4 + 3] = 255; }
        try
        {
            using var sb = new SoftwareBitmap(BitmapPixelFormat.Bgra8, w, h, BitmapAlphaMode.Premultiplied);
            sb.CopyFromBuffer(px.AsBuffer());
            // Blocks until recognition finishes. Any exception in the bitmap or recognition step
            // returns null, the same as an unavailable engine.
            var result = eng.RecognizeAsync(sb).AsTask().GetAwaiter().GetResult();
            var words = new List<Word>();
            foreach (var line in result.Lines)
                foreach (var ow in line.Words)
                    words.Add(new Word(ow.Text, ow.BoundingRect.X, ow.BoundingRect.Y, ow.BoundingRect.Width, ow.BoundingRect.Height));
            return words;
        }
        catch { return null; }
    }

    public static bool Available => Engine() is not null;

    /// <summary>'...후 N분 M초'/'...후 N초' → 총 초. 읽기 실패 null.</summary>
    public static int? FailSeconds(GrayImage maskLine, Action<string>? dbg = null)
    {
        var words = Words(maskLine);
        if (words is null) return null;
        string s = string.Concat(words.OrderBy(w => w.X).Select(w => w.T));
        // Lookalike letters are mapped to digits and spaces removed before anything is parsed.
        s = s.Replace("O", "0").Replace("o", "0").Replace("l", "1").Replace("I", "1").Replace(" ", "");
        // Only text before the first '후' is parsed. Without '후', the whole string is used.
        string pre = s.Contains('후') ? s.Split('후')[0] : s;
        var nums = Regex.Matches(pre, @"\d+");
        if (nums.Count == 0) { dbg?.Invoke($"  못 씀 글 인식 결과: '{s}'"); return null; }
        // 분 and the lookalike syllables in the class are accepted. For example, "3분12초후" gives
        // 3·60+12 = 192.
        var m = Regex.Match(pre, @"(\d+)[분문븐뷴](\d+)");
        if (m.Success) return int.Parse(m.Groups[1].Value) * 60 + int.Parse(m.Groups[2].Value);
        // For minutes alone, "5분후" gives 300. Otherwise the last number is taken as seconds, so
        // "45초" gives 45.
        if (Regex.IsMatch(pre, @"\d+[분문븐뷴]") && !Regex.IsMatch(pre, @"\d+[초조소쵸]"))
            return int.Parse(nums[nums.Count - 1].Value) * 60;
        return int.Parse(nums[nums.Count - 1].Value);
    }

    /// <summary>이름 시그니처에서 가장 큰 빈 간격 뒤 글자가 시작하는 x(column), 없으면 null.</summary>
    public static int? LastWordX(GrayImage? nsig)
    {
        if (nsig is null) return null;
        // Collapses the image to one row by box averaging, so a column is zero only when it has no
        // ink.
        var row = nsig.ResizeBox(nsig.Width, 1).Data;
        var gaps = new List<(int len, int start)>();
        int run = 0;
        for (int x = 0; x < row.Length; x++)
        {
            if (row[x] == 0) run++;
            else { if (run > 0 && x - run > 0) gaps.Add((run, x)); run = 0; }
        }
        if (gaps.Count < 2) return null;
        // Ties for the largest gap go to the rightmost.
        var big = gaps.OrderByDescending(g => g.len).ThenByDescending(g => g.start).First();
        var restLens = gaps.Where(g => g != big).Select(g => g.len).OrderBy(v => v).ToList();
        // typical is the upper median of the other gaps. For example, lengths 3,3,8 give big=8 and
        // typical=3, and 8 ≥ 4.8 passes.
        int typical = restLens[restLens.Count / 2];
        // At least 24 columns must remain after the gap.
        if (big.len < 4 || big.len < 1.6 * typical || nsig.Width - big.start < 24) return null;
        return big.start;
    }

    /// <summary>줄 마스크에서 이름 부분을 잘라 잉크 bbox로 좁힌 뒤 높이 22로 맞춘 이진 이미지. 잉크가 없으면 null.</summary>
    public static GrayImage? NameSig(GrayImage m, int xs0, int a, int b, int x1)
    {
        int inkH = b - a + 1;
        // For inkH 22 the cutoff is 130 columns from the right end, scaled by height and never
        // below 20. The crop keeps at least 2 columns.
        int cutoff = Math.Max(20, (int)(130 * inkH / 22.0));
        var crop = m.Crop(xs0, a, Math.Max(xs0 + 2, x1 + 1 - cutoff), b + 1);
        var bb = crop.GetBBox();
        if (bb is null) return null;
        crop = crop.Crop(bb.Value.x0, bb.Value.y0, bb.Value.x1, bb.Value.y1);
        // Width is scaled by 22/inkH and height forced to 22, then binarized at 90.
        return crop.ResizeBox(Math.Max(1, (int)Math.Round(crop.Width * 22.0 / inkH)), 22).Threshold(90);
    }

    /// <summary>줄 마스크를 읽어 '기원 … 격/진을' 문구이면 이름 마지막 낱말(높이 22)의 폭과 PNG base64를,
    /// 아니면 null을 인식 원문과 함께 돌려준다.</summary>
    public static ((int w, string b64)? tail, string raw) GyeokTail(GrayImage maskLine)
    {
        var words = Words(maskLine);
        if (words is null) return (null, "");
        // raw keeps spaces between words for the caller. The matching uses t with spaces removed
        // and backquote or curly quotes changed to an apostrophe.
        string raw = string.Join(" ", words.OrderBy(w => w.X).Select(w => w.T));
        string t = raw.Replace(" ", "").Replace("’", "'").Replace("`", "'");
        // Requires 기원 and then 격 or 진, an optional apostrophe, at most one further character, and
        // 을.
        if (!(t.Contains("기원") && Regex.IsMatch(t, "(격|진)'?.?을"))) return (null, raw);
        int h = maskLine.Height;
        var m = maskLine.Threshold(127);
        var nsig = NameSig(m, 0, 0, h - 1, m.Width - 1);
        int? col = LastWordX(nsig);
        if (col is null || nsig is null) return (null, raw);
        // The tail runs from the gap's end to the right edge at full height 22.
        var tail = nsig.Crop(col.Value, 0, nsig.Width, 22);
        return ((tail.Width, tail.ToPngBase64()), raw);
    }
}
