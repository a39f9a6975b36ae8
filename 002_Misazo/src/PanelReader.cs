/*
 * The game's own cooldown panel as the engine sees it: one Line per panel row with the row's name
 * picture (NameMask, binary ink at height 22), the seconds shown, and the best known name. Score
 * compares two name pictures as they stand and ScoreNear lets one of them shift a pixel or two, both
 * as intersection over union of ink. Learned pictures are kept in config as row strings (ToRows /
 * FromRows). Built-in game-font pictures are not to be had, so the built-in table stays empty.
 */
namespace Misazo;

/// <summary>게임 쿨타임 패널 줄 — 이름 모양 비교와 저장 형식</summary>
public static class PanelReader
{
    /// <summary>패널 한 줄: 이름(모르면 null), 이름 모양, 읽은 초(못 읽으면 null), 이름 점수</summary>
    public sealed record Line(string? Name, GrayImage NameMask, int? Sec, double NameScore);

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
}
