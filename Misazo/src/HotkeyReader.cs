/*
 * Reads the game's hotkey window: a picture with the columns '마법 이름' (spell name) and '주 키'
 * (main key), one row per spell. The picture's ink (pixels far from the most common grey, long
 * frame lines removed) is cut per row into a name cell and a key cell, each kept as a binary
 * picture of height 22. With OCR words the header words place the column split, the words are
 * grouped into rows, a row's name text is matched to the job's skill names (spaces removed, best
 * edit similarity) and its key text is parsed into the engine's key name. Without OCR the rows are
 * the ink bands of the picture and both cells are compared with the learned looks (config
 * key_glyphs / name_glyphs, name → PNG base64) and the built-in ones (none to be had, so empty).
 * OcrStrip reads several key cells at once, pasted side by side into one strip. ParseKey gives the
 * name KeyNames.FromVk would (combos as Engine.CaptureName joins them) and forgives a few OCR slips.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Misazo;

/// <summary>게임 단축키 창('마법 이름' · '주 키') 그림에서 마법별 단축키를 읽는다</summary>
public static class HotkeyReader
{
    /// <summary>한 줄: 마법 이름, 키("" 키 없음, "?" 못 읽음), 읽은 방법, 키 칸 모양(높이 22)</summary>
    public sealed record Row(string Name, string Key, string How, GrayImage? Glyph);

    /// <summary>읽은 줄, 글자 인식으로 찾아 모양을 배운 이름, 목록에 없는 이름(인식 글), 진단 줄</summary>
    public sealed record Result(List<Row> Rows, List<(string, GrayImage)> Learned, List<string> Unknown, List<string> Debug);

    /// <summary>내장 키 · 이름 모양 (게임 글꼴 그림이 없어 비어 있다)</summary>
    public static readonly List<(string, GrayImage)> KeyGlyphs = [], NameGlyphs = [];

    const string ByOcr = "글자 인식", ByLook = "모양 비교", NoKey = "키 없음", Unread = "못 읽음";

    /// <summary>단축키 창 그림을 읽는다. words 가 null 이면 기억한 모양으로만 읽는다</summary>
    public static Result Read(RgbImage img, List<string> names, List<Ocr.Word>? words, JsonObject? keyGlyphs, JsonObject? nameGlyphs)
    {
        var res = new Result([], [], [], []);
        var m = InkMask(img.ToGray());
        var kLooks = Looks(KeyGlyphs, keyGlyphs);
        var nLooks = Looks(NameGlyphs, nameGlyphs);
        // 줄마다 (위, 아래, 이름·키 나눔 x, 이름 글, 키 글) — 글자 인식이 없으면 글은 null
        var lines = new List<(int y0, int y1, int split, string? name, string? key)>();
        if (words == null)
        {
            // 잉크가 있는 가로 띠가 한 줄이다 (너무 낮은 띠는 버린다)
            int start = -1;
            for (int y = 0; y <= m.Height; y++)
            {
                bool ink = y < m.Height && Enumerable.Range(0, m.Width).Any(x => m[x, y] != 0);
                if (ink && start < 0) start = y;
                if (!ink && start >= 0) { if (y - start >= 6) lines.Add((start, y, -1, null, null)); start = -1; }
            }
        }
        else
        {
            // '주 키' 머리글: "주키" 한 낱말이거나 "주" 오른쪽 가까이 "키"
            var hdr = words.FirstOrDefault(w => w.T.Replace(" ", "").StartsWith("주키")
                || w.T == "주" && words.Any(k => k.T.StartsWith("키") && Math.Abs(k.Y - w.Y) < w.H / 2 && k.X > w.X && k.X - w.X < 4 * w.H));
            if (hdr == null)
            {
                var r = Read(img, names, null, keyGlyphs, nameGlyphs);
                r.Debug.Insert(0, "'주 키' 머리글을 못 찾음 - 기억한 모양으로만 읽음");
                return r;
            }
            // 머리글 폭만큼 왼쪽에서 나눈다 (키 글이 머리글보다 넓어 가운데 맞춤이어도 들어오게)
            int split = (int)(hdr.X - hdr.W);
            var body = words.Where(w => w.Y + w.H / 2 > hdr.Y + hdr.H).OrderBy(w => w.Y + w.H / 2).ToList();
            res.Debug.Add($"머리글 '주 키' x={hdr.X:0} y={hdr.Y:0}, 나눔 x={split}, 아래 낱말 {body.Count}개");
            double mh = body.Count > 0 ? body.Select(w => w.H).OrderBy(h => h).ElementAt(body.Count / 2) : 0;
            // 가운데 높이가 줄 첫 낱말과 반 줄 넘게 다르면 새 줄
            var rows = new List<List<Ocr.Word>>();
            foreach (var w in body)
                if (rows.Count > 0 && Math.Abs(w.Y + w.H / 2 - (rows[^1][0].Y + rows[^1][0].H / 2)) < mh / 2) rows[^1].Add(w);
                else rows.Add([w]);
            foreach (var row in rows)
            {
                string Text(bool key) => string.Concat(row.Where(w => w.X + w.W / 2 >= split == key).OrderBy(w => w.X).Select(w => w.T));
                int pad = (int)(mh / 4);
                lines.Add(((int)row.Min(w => w.Y) - pad, (int)row.Max(w => w.Y + w.H) + pad, split, Text(false), Text(true)));
            }
        }

        foreach (var (y0, y1, split, nameTxt, keyTxt) in lines)
        {
            // 잉크 덩어리: 줄 높이보다 좁은 빈틈은 잇는다. 나눔이 없으면 첫 덩어리가 이름, 둘째가 키
            var groups = Groups(m, y0, y1, Math.Max(4, y1 - y0));
            var nameG = split < 0 ? groups.Take(1).ToList() : groups.Where(g => (g.x0 + g.x1) / 2 < split).ToList();
            var keyG = split < 0 ? groups.Skip(1).Take(1).ToList() : groups.Where(g => (g.x0 + g.x1) / 2 >= split).Take(1).ToList();
            var nameSig = nameG.Count > 0 ? Cut(m, nameG[0].x0, nameG[^1].x1, y0, y1) : null;
            var keySig = keyG.Count > 0 ? Cut(m, keyG[0].x0, keyG[0].x1, y0, y1) : null;

            string? name = null;
            if (nameTxt != null)
            {
                var t = Regex.Replace(nameTxt, @"\s", "");
                var best = names.Select(n => (n, s: Sim(t, n.Replace(" ", "")))).DefaultIfEmpty().MaxBy(x => x.s);
                if (best.s >= 0.6) name = best.n;
            }
            bool nameByOcr = name != null;
            name ??= Best(nameSig, nLooks);
            if (name == null || !names.Contains(name) || res.Rows.Any(r => r.Name == name))
            {
                if (!string.IsNullOrEmpty(nameTxt) && name == null) res.Unknown.Add(nameTxt!);
                res.Debug.Add($"줄 y={y0}: 이름 '{nameTxt}' 모름{(name != null ? $" ({name} 겹침)" : "")}");
                continue;
            }
            if (nameByOcr && nameSig != null) res.Learned.Add((name, nameSig));

            string key, how;
            if (ParseKey(keyTxt) is string k) (key, how) = (k, ByOcr);
            else if (keySig == null) (key, how) = ("", NoKey);
            else if (Best(keySig, kLooks) is string kl) (key, how) = (kl, ByLook);
            else (key, how) = ("?", Unread);
            res.Rows.Add(new Row(name, key, how, keySig));
            res.Debug.Add($"줄 y={y0}: '{nameTxt}' → {name}{(nameByOcr ? "" : " (모양)")}, 키 '{keyTxt}' → {key} ({how})");
        }
        return res;
    }

    /// <summary>그림 전체를 글자 인식한다. null=사용 불가</summary>
    public static List<Ocr.Word>? OcrWords(RgbImage img) => Ocr.Recognize(img.ToGray());

    /// <summary>키 모양들을 한 줄에 늘어놓아 한 번에 읽고, 자리로 나눠 모양마다 글 하나씩 돌려준다</summary>
    public static List<string> OcrStrip(List<GrayImage> glyphs)
    {
        const int gap = 33;
        var xs = new List<int>();
        int x = gap;
        foreach (var g in glyphs) { xs.Add(x); x += g.Width + gap; }
        var strip = new GrayImage(x, glyphs.Count == 0 ? 1 : glyphs.Max(g => g.Height));
        for (int i = 0; i < glyphs.Count; i++) strip.Paste(glyphs[i], xs[i], 0);
        // Ocr.Words 는 3배로 키우고 둘레 24px 를 두른다: 낱말 가운데를 띠 좌표로 되돌려 자리를 찾는다
        var words = Ocr.Words(strip) ?? [];
        return [.. glyphs.Select((g, i) => string.Concat(words
            .Where(w => (w.X + w.W / 2 - 24) / 3 is var c && c >= xs[i] - gap / 2 && c < xs[i] + g.Width + gap / 2)
            .OrderBy(w => w.X).Select(w => w.T)))];
    }

    /// <summary>키 글 → KeyNames.FromVk 이름 (조합키는 ComboMods 순서로 "Shift+5"), 키가 아니면 null</summary>
    public static string? ParseKey(string? text)
    {
        var t = Regex.Replace(text ?? "", @"\s", "");
        var mods = new HashSet<string>();
        // 조합키 앞말을 떼어 낸다. '+' 는 t · 十 으로 잘못 읽히거나 빠지기도 한다 (Shiftt5 → Shift+5)
        for (Match m; (m = Regex.Match(t, @"^(ctrl|alt|shift|tab|caps(lock)?)[+t十]?(?=.)", RegexOptions.IgnoreCase)).Success; t = t[m.Length..])
            mods.Add(KeyNames.ComboMods.First(c => m.Groups[1].Value.StartsWith(c.Kind, StringComparison.OrdinalIgnoreCase)).Kind);
        var key = OneKey(t);
        return key == null ? null : string.Join("+", KeyNames.ComboMods.Select(c => c.Kind).Where(mods.Contains).Append(key));
    }

    static readonly Dictionary<string, string> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["space"] = "Space", ["ins"] = "Ins", ["insert"] = "Ins", ["home"] = "Home", ["pgup"] = "PgUp", ["pageup"] = "PgUp",
        ["del"] = "Del", ["delete"] = "Del", ["end"] = "End", ["pgdn"] = "PgDn", ["pagedown"] = "PgDn",
        ["esc"] = "esc", ["enter"] = "enter", ["backspace"] = "backspace",
    };

    static string? OneKey(string t)
    {
        if (t.Length == 1)
            return char.ToUpperInvariant(t[0]) is var c && (c is >= 'A' and <= 'Z' or >= '0' and <= '9') ? c.ToString()
                : "`-=[]\\;',./".Contains(t) ? t : null;
        // 숫자 자리의 O/o · I/l/| 는 0 · 1 로 본다 (f1O → f10, NumO → Num0)
        static string Digits(string s) => Regex.Replace(Regex.Replace(s, "[Oo]", "0"), "[Il|]", "1");
        var f = Regex.Match(t, @"^[Ff]([0-9OoIl|]{1,2})$");
        if (f.Success) return int.Parse(Digits(f.Groups[1].Value)) is var n and >= 1 and <= 24 ? "f" + n : null;
        var num = Regex.Match(t, @"^num(pad)?([0-9OoIl|*+\-./])$", RegexOptions.IgnoreCase);
        if (num.Success) return "Num" + Digits(num.Groups[2].Value);
        return Named.TryGetValue(t, out var k) ? k : null;
    }

    /// <summary>가장 흔한 밝기를 바탕으로 보고 60 넘게 다른 점을 잉크로; 그림 절반 넘게 이어진 테두리 줄은 지운다</summary>
    static GrayImage InkMask(GrayImage g)
    {
        var hist = new int[256];
        foreach (var v in g.Data) hist[v]++;
        int bg = Array.IndexOf(hist, hist.Max());
        var m = new GrayImage(g.Width, g.Height);
        for (int i = 0; i < g.Data.Length; i++) m.Data[i] = Math.Abs(g.Data[i] - bg) > 60 ? (byte)255 : (byte)0;
        for (int x = 0; x < m.Width; x++)
            if (Enumerable.Range(0, m.Height).Count(y => m[x, y] != 0) > m.Height / 2) for (int y = 0; y < m.Height; y++) m[x, y] = 0;
        for (int y = 0; y < m.Height; y++)
            if (Enumerable.Range(0, m.Width).Count(x => m[x, y] != 0) > m.Width / 2) for (int x = 0; x < m.Width; x++) m[x, y] = 0;
        return m;
    }

    /// <summary>줄 y0..y1 에서 잉크가 있는 세로 단의 덩어리 (gap 보다 좁은 빈틈은 잇는다)</summary>
    static List<(int x0, int x1)> Groups(GrayImage m, int y0, int y1, int gap)
    {
        var gs = new List<(int x0, int x1)>();
        for (int x = 0; x < m.Width; x++)
        {
            if (!Enumerable.Range(Math.Max(0, y0), Math.Min(m.Height, y1) - Math.Max(0, y0)).Any(y => m[x, y] != 0)) continue;
            if (gs.Count > 0 && x - gs[^1].x1 < gap) gs[^1] = (gs[^1].x0, x + 1);
            else gs.Add((x, x + 1));
        }
        return gs;
    }

    /// <summary>칸의 잉크를 bbox 로 좁혀 높이 22 로 맞춘 이진 그림, 잉크가 없으면 null</summary>
    static GrayImage? Cut(GrayImage m, int x0, int x1, int y0, int y1)
    {
        var c = m.Crop(x0, y0, x1, y1);
        if (c.GetBBox() is not { } bb) return null;
        c = c.Crop(bb.x0, bb.y0, bb.x1, bb.y1);
        return c.ResizeBox(Math.Max(1, (int)Math.Round(c.Width * 22.0 / c.Height)), 22).Threshold(90);
    }

    /// <summary>내장 모양 + 설정에 기억한 모양(이름 → PNG base64)</summary>
    static List<(string, GrayImage)> Looks(List<(string, GrayImage)> builtin, JsonObject? learned)
    {
        var l = new List<(string, GrayImage)>(builtin);
        if (learned != null)
            foreach (var kv in learned)
                try { l.Add((kv.Key, MessageReader.SigUnpack(kv.Value!.GetValue<string>()))); } catch { }
        return l;
    }

    /// <summary>모양이 가장 닮은 이름 (겹침 0.75 미만이면 null)</summary>
    static string? Best(GrayImage? sig, List<(string, GrayImage)> looks) =>
        sig == null ? null : looks.Select(l => (l.Item1, s: PanelReader.ScoreNear(sig, l.Item2))).Where(x => x.s >= 0.75).OrderByDescending(x => x.s).Select(x => x.Item1).FirstOrDefault();

    /// <summary>편집 거리로 본 닮음 (1 = 같음)</summary>
    static double Sim(string a, string b)
    {
        var d = Enumerable.Range(0, b.Length + 1).ToArray();
        for (int i = 1; i <= a.Length; i++)
        {
            int prev = d[0]; d[0] = i;
            for (int j = 1; j <= b.Length; j++) { int t = d[j]; d[j] = Math.Min(Math.Min(d[j] + 1, d[j - 1] + 1), prev + (a[i - 1] == b[j - 1] ? 0 : 1)); prev = t; }
        }
        return 1 - (double)d[b.Length] / Math.Max(1, Math.Max(a.Length, b.Length));
    }
}
