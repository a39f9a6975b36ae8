/*
 * The game's own cooldown panel as the engine sees it: one Line per panel row with the row's name
 * picture (NameMask, binary ink at height 22), the seconds shown, and the best known name. Score
 * compares two name pictures as they stand and ScoreNear lets one of them shift a pixel or two, both
 * as intersection over union of ink. Learned pictures are kept in config as row strings (ToRows /
 * FromRows). Built-in game-font pictures are not to be had, so the built-in table stays empty.
 * Read turns a capture of the panel (light text on a dark translucent background) into lines: ink
 * is a pixel bright in all three channels, so a coloured marker drops out; empty rows split lines;
 * the "N초" part is found from the right with FailNum and the ink left of it is the name picture.
 */
namespace Misazo;

/// <summary>게임 쿨타임 패널 줄 — 이름 모양 비교와 저장 형식</summary>
public static class PanelReader
{
    /// <summary>패널 한 줄: 이름(모르면 null), 이름 모양, 읽은 초(못 읽으면 null), 이름 점수</summary>
    public sealed record Line(string? Name, GrayImage NameMask, int? Sec, double NameScore);

    /// <summary>
    /// InkMin: a pixel is ink when its darkest channel is at least this (white or light grey text).
    /// MinLineH: ink bands lower than this are specks, not lines. NameThr: below this best score
    /// the line's name is left unknown (the engine treats named lines under 0.85 as doubtful).
    /// </summary>
    const int InkMin = 160, MinLineH = 8;
    const double NameThr = 0.7;

    /// <summary>내장 이름 견본 (게임 글꼴 그림이 없어 비어 있다)</summary>
    static readonly Dictionary<string, GrayImage> Builtin = new();

    public static bool HasBuiltin(string name) => Builtin.ContainsKey(name);

    /// <summary>두 이름 모양의 겹침 (왼쪽 위를 맞춘 IoU)</summary>
    public static double Score(GrayImage a, GrayImage b) => ScoreAt(a, b, 0, 0);

    /// <summary>b 를 좌우 2px·위아래 1px 까지 옮겨 본 가장 좋은 겹침</summary>
    public static double ScoreNear(GrayImage a, GrayImage b)
    {
        double best = 0;
        for (int dy = -1; dy <= 1; dy++)
            for (int dx = -2; dx <= 2; dx++)
                best = Math.Max(best, ScoreAt(a, b, dx, dy));
        return best;
    }

    static double ScoreAt(GrayImage a, GrayImage b, int dx, int dy)
    {
        int w = Math.Max(a.Width, b.Width) + 4, h = Math.Max(a.Height, b.Height) + 2;
        var ca = new GrayImage(w, h); var cb = new GrayImage(w, h);
        ca.Paste(a, 2, 1); cb.Paste(b, 2 + dx, 1 + dy);
        double inter = GrayImage.InkOfMultiply(ca, cb);
        double denom = ca.Ink() + cb.Ink() - inter;
        return denom > 0 ? inter / denom : 0;
    }

    /// <summary>알려진 이름마다 가장 좋은 점수 (내장 견본 + 배운 모양)</summary>
    public static List<(string, double)> NameScores(GrayImage mask, Dictionary<string, List<GrayImage>>? learned)
    {
        var all = Builtin.ToDictionary(kv => kv.Key, kv => new List<GrayImage> { kv.Value });
        if (learned != null)
            foreach (var kv in learned)
                all[kv.Key] = all.TryGetValue(kv.Key, out var l) ? [.. l, .. kv.Value] : kv.Value;
        return [.. all.Select(kv => (kv.Key, kv.Value.Count == 0 ? 0 : kv.Value.Max(m => ScoreNear(mask, m))))];
    }

    /// <summary>이름 모양 → 줄 문자열 ('#' 잉크, '.' 빈칸)</summary>
    public static List<string> ToRows(GrayImage m) =>
        [.. Enumerable.Range(0, m.Height).Select(y => new string(Enumerable.Range(0, m.Width).Select(x => m[x, y] > 127 ? '#' : '.').ToArray()))];

    public static GrayImage FromRows(List<string> rows)
    {
        var m = new GrayImage(rows.Count == 0 ? 0 : rows.Max(r => r.Length), rows.Count);
        for (int y = 0; y < rows.Count; y++)
            for (int x = 0; x < rows[y].Length; x++)
                if (rows[y][x] == '#') m[x, y] = 255;
        return m;
    }

    /// <summary>게임 쿨타임 패널 그림 → 줄 (위에서 아래로). 이름은 배운 모양 중 가장 닮은 것 (NameThr 아래면 null)</summary>
    public static List<Line> Read(RgbImage img, Dictionary<string, List<GrayImage>>? learned)
    {
        // 잉크: 세 채널이 모두 밝은 화소 (어두운 바탕 위 밝은 글자, 색 있는 표시는 빠짐)
        var m = new GrayImage(img.Width, img.Height);
        for (int i = 0; i < m.Data.Length; i++)
            m.Data[i] = Math.Min(img.Data[i * 3], Math.Min(img.Data[i * 3 + 1], img.Data[i * 3 + 2])) >= InkMin ? (byte)255 : (byte)0;
        var res = new List<Line>();
        // 빈 행으로 줄을 나눔
        foreach (var (a, b) in Runs(m.Height, y => Enumerable.Range(0, m.Width).Any(x => m[x, y] != 0)))
        {
            if (b - a < MinLineH) continue;
            int h = b - a;
            var band = m.Crop(0, a, m.Width, b);
            // Clusters are runs of columns holding ink. The last one is taken as 「초」.
            var cols = Runs(band.Width, x => Enumerable.Range(0, h).Any(y => band[x, y] != 0));
            int? sec = null;
            int cut = cols.Count;
            if (cols.Count >= 2)
            {
                // The crop for FailNum has the ink rows of 「초」 with one blank row above, and its
                // height set so FailNum's cell estimate (h + 0.9) / 11 equals the ink height / 10.
                var bb = band.Crop(cols[^1].A, 0, cols[^1].B, h).GetBBox()!.Value;
                int y0 = bb.y0 - 1, ch = (int)Math.Round((bb.y1 - bb.y0) * 1.1 - 0.9);
                // 「초」 앞 덩어리부터 왼쪽으로: 읽히는 동안 숫자를 늘려 가고, 처음 안 읽히는 곳에서 멈춤.
                // The name keeps at least its first cluster.
                for (int k = cols.Count - 2; k >= 1; k--)
                {
                    int? v = FailNum.Read(band.Crop(cols[k].A, y0, cols[^1].B, y0 + ch));
                    if (v == null) break;
                    sec = v;
                    cut = k;
                }
                // 초를 못 읽은 줄: 가장 넓은 틈 왼쪽을 이름으로 봄
                if (sec == null)
                    cut = Enumerable.Range(1, cols.Count - 1).MaxBy(k => cols[k].A - cols[k - 1].B);
            }
            // 이름 부분: 잉크 상자로 잘라 높이 22 로 (폭은 줄 높이에 맞춰 같은 비율)
            var name = band.Crop(0, 0, cols[cut - 1].B, h);
            var nb = name.GetBBox()!.Value;
            name = name.Crop(nb.x0, nb.y0, nb.x1, nb.y1);
            var mask = name.ResizeBox(Math.Max(1, (int)Math.Round(name.Width * 22.0 / h)), 22).Threshold(90);
            var (best, score) = NameScores(mask, learned).OrderByDescending(x => x.Item2).FirstOrDefault();
            res.Add(new Line(score >= NameThr ? best : null, mask, sec, score));
        }
        return res;
    }

    /// <summary>0..n 에서 ink(i) 가 참인 구간들 [A, B)</summary>
    static List<(int A, int B)> Runs(int n, Func<int, bool> ink)
    {
        var r = new List<(int A, int B)>();
        for (int i = 0, s = -1; i <= n; i++)
        {
            bool on = i < n && ink(i);
            if (on && s < 0) s = i;
            else if (!on && s >= 0) { r.Add((s, i)); s = -1; }
        }
        return r;
    }
}
