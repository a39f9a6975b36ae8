/*
 * Places the bar's skill cells. One keyboard map gives every key name its row and its place in
 * reading order; the three order modes of the settings window are built from it: the keyboard's
 * own rows, one row in keyboard order (or the user's row order), and the skill list's order.
 * Ultimates can stand bigger on the left and buffs in their own block marked '버프'. The result is
 * a Blk whose items carry skill indexes into the list the caller passed.
 */
using Misazo.App.CoolBar;
using Misazo.Art;

/// <summary>바 레이아웃 요소 종류</summary>
internal enum ItemKind { Cell, Tag }

/// <summary>바 배치 — 자판 지도 하나로 줄별·한 줄·목록 순서를 만든다</summary>
internal static class BarLayout
{
    // 자판 지도: 키 이름 → (줄, 읽는 순서)
    static readonly Dictionary<string, (int Row, int Ord)> Keys = MakeKeys();

    static Dictionary<string, (int, int)> MakeKeys()
    {
        var rows = new List<string>[]
        {
            [.. Enumerable.Range(1, 12).Select(i => "f" + i)],
            [.. "`1234567890-=".Select(c => c.ToString()), "Ins", "Home", "PgUp", "Num/", "Num*", "Num-"],
            [.. "QWERTYUIOP[]\\".Select(c => c.ToString()), "Del", "End", "PgDn", "Num7", "Num8", "Num9", "Num+"],
            [.. "ASDFGHJKL;'".Select(c => c.ToString()), "Num4", "Num5", "Num6"],
            [.. "ZXCVBNM,./".Select(c => c.ToString()), "Num1", "Num2", "Num3"],
            ["Space", "Num0", "Num."],
        };
        var d = new Dictionary<string, (int, int)>();
        int ord = 0;
        for (int r = 0; r < rows.Length; r++)
            foreach (var k in rows[r]) d[k] = (r, ord++);
        return d;
    }

    /// <summary>단축키의 자판 위치 (조합키는 마지막 키 기준, 자판에 없으면 null)</summary>
    static (int Row, int Ord)? Pos(string hk) =>
        Keys.TryGetValue(hk.Split('+')[^1], out var p) ? p : null;

    /// <summary>키보드 순서 값: 줄·칸 순, 같은 키면 조합이 뒤, 자판에 없는 키는 맨 뒤</summary>
    static int KeyRank(string hk) => Pos(hk) is { } p ? p.Ord * 8 + hk.Count(c => c == '+') : 100000;

    /// <summary>
    /// Rank in the one-row order: the position in the user's order, else after all of it in
    /// keyboard order.
    /// </summary>
    public static int RowRank(IList<string> rowOrder, string name, string hotkey)
    {
        int i = rowOrder.IndexOf(name);
        return i >= 0 ? i : rowOrder.Count + KeyRank(hotkey);
    }

    /// <summary>
    /// Lays out the skills that have a hotkey. order is one of the settings window's three modes,
    /// any other value counting as the keyboard rows; z is the cell size. Cell items carry the index into sk.
    /// </summary>
    public static Blk Build(IList<(string N, double Cd, string Hk)> sk, string order, IList<string> rowOrder,
        int z, bool buffSep, bool ultSep, ISet<string> buffs)
    {
        int gap = Math.Max(2, z / 20);
        var on = Enumerable.Range(0, sk.Count).Where(i => sk[i].Hk != "").ToList();
        // 모드별 순서 (한 줄·목록 순서), 줄별은 줄 안에서 키보드 순서
        Func<int, int> rank = order == "설정 목록 순서" ? i => i
            : order == "한 줄로 키보드 순서" ? i => RowRank(rowOrder, sk[i].N, sk[i].Hk)
            : i => KeyRank(sk[i].Hk);
        on = [.. on.OrderBy(i => (rank(i), i))];
        var ult = ultSep ? on.Where(i => CellArt.IsUlt(sk[i].N, sk[i].Cd)).ToList() : [];
        var buff = buffSep ? on.Where(i => !ult.Contains(i) && buffs.Contains(sk[i].N)).ToList() : [];
        var main = on.Except(ult).Except(buff).ToList();

        Blk Line(IEnumerable<int> idx, int size, bool mark = false) =>
            Blk.Row(idx.Select(i => (Blk.Cell(i, size, mark), gap, 0, 0, 0, false)));

        Blk body;
        if (order != "설정 목록 순서" && order != "한 줄로 키보드 순서")    // 키보드 배치 (줄별), 모르는 값도
        {
            body = Blk.Col(main.GroupBy(i => Pos(sk[i].Hk)?.Row ?? 99).OrderBy(g => g.Key)
                .Select(g => (Line(g, z), 0, 0, gap)));
            body.H -= gap;
        }
        else body = Line(main, z);

        var parts = new List<(Blk b, int gap, int marR, int marT, int marB, bool stretch)>();
        if (ult.Count > 0) parts.Add((Line(ult, z * 3 / 2), 0, gap, 0, 0, false));
        if (main.Count > 0) parts.Add((body, 0, gap, 0, 0, false));
        if (buff.Count > 0)
        {
            var cells = Line(buff, z, true);
            var tag = new Blk { W = cells.W, H = Math.Max(12, z / 4), Items = { new LayItem(ItemKind.Tag, new Rectangle(gap, 0, cells.W - gap, Math.Max(12, z / 4))) } };
            parts.Add((Blk.Col([(tag, 0, 0, 0), (cells, 0, 0, 0)]), 0, gap, 0, 0, false));
        }
        // 둘레에 gap 만큼 여백
        var all = Blk.Row(parts);
        var res = Blk.Empty();
        res.Put(all, 0, gap);
        res.W = all.W; res.H = all.H + gap * 2;
        return res;
    }
}
