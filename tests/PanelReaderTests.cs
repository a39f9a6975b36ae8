using Misazo;

// 게임 쿨타임 패널 읽기: 그림은 FailNum 의 글자 행으로 그림 (칸 2px)
public class PanelReaderTests
{
    const int S = 2;
    static readonly string[] NameA = "############|#..........#|#.########.#|#.#......#.#|#.#.####.#.#|#.#.####.#.#|#.#......#.#|#.########.#|#..........#|############".Split('|');
    static readonly string[] NameB = "#.#.#.#.#.#.#.|.#.#.#.#.#.#.#|#.#.#.#.#.#.#.|..............|..............|..............|..............|#.#.#.#.#.#.#.|.#.#.#.#.#.#.#|#.#.#.#.#.#.#.".Split('|');
    static readonly string[] Block = Enumerable.Repeat("#####", 10).ToArray();

    static void Put(RgbImage img, string[] rows, int x, int y, byte r, byte g, byte b)
    {
        for (int i = 0; i < rows.Length; i++)
            for (int j = 0; j < rows[i].Length; j++)
                if (rows[i][j] == '#')
                    for (int p = 0; p < S * S; p++)
                    {
                        int o = ((y + i * S + p / S) * img.Width + x + j * S + p % S) * 3;
                        img.Data[o] = r; img.Data[o + 1] = g; img.Data[o + 2] = b;
                    }
    }

    /// <summary>줄마다 빨간 표시 · 이름 · 숫자(x 는 어떤 숫자도 아닌 덩어리) · 「초」, 어두운 바탕에 흰 글자</summary>
    static RgbImage Panel(params (string[] Name, string Sec)[] rows)
    {
        var img = new RgbImage(200, 4 + rows.Length * 28);
        for (int i = 0; i < img.Data.Length; i++) img.Data[i] = 30;
        for (int k = 0; k < rows.Length; k++)
        {
            int y = 4 + k * 28;
            Put(img, ["####", "####"], 2, y + 6, 230, 60, 60);
            Put(img, rows[k].Name, 14, y, 240, 240, 240);
            int x = 14 + rows[k].Name[0].Length * S + 8;
            foreach (char c in rows[k].Sec) { Put(img, c == 'x' ? Block : FailNum.Glyph(c - '0'), x, y, 240, 240, 240); x += 6 * S; }
            Put(img, FailNum.Glyph(10), x, y, 240, 240, 240);
        }
        return img;
    }

    [Fact]
    public void ReadsLinesTopToBottom()
    {
        var img = Panel((NameA, "30"), (NameB, "7"));
        var lines = PanelReader.Read(img, null);
        Assert.Equal([30, 7], lines.Select(l => l.Sec));
        Assert.All(lines, l => { Assert.Null(l.Name); Assert.Equal(22, l.NameMask.Height); });
        // 이름 모양은 이름 잉크만 (빨간 표시는 잉크가 아님): 12칸 × 2px 을 높이 20 → 22 로
        Assert.Equal(26, lines[0].NameMask.Width);

        // 배운 모양과 같은 줄은 그 이름, 닮지 않은 줄은 점수만 남고 이름 없음
        var named = PanelReader.Read(img, new() { ["가"] = [lines[0].NameMask] });
        Assert.Equal(("가", 1.0), (named[0].Name, named[0].NameScore));
        Assert.Null(named[1].Name);
        Assert.InRange(named[1].NameScore, 0.0, 0.7);
    }

    [Fact]
    public void UnreadSecondsAndSpecks()
    {
        var img = Panel((NameA, "12"), (NameA, "x"));
        // 두 줄 사이의 작은 점은 줄이 아님
        Put(img, ["#"], 100, 27, 255, 255, 255);
        var learned = new Dictionary<string, List<GrayImage>> { ["가"] = [PanelReader.Read(img, null)[0].NameMask] };
        var lines = PanelReader.Read(img, learned);
        Assert.Equal(2, lines.Count);
        Assert.Equal(12, lines[0].Sec);
        // 초를 못 읽으면 null, 이름은 가장 넓은 틈 왼쪽이라 그대로 알아봄
        Assert.Null(lines[1].Sec);
        Assert.Equal("가", lines[1].Name);
    }

    [Fact]
    public void PanelLineTeachesNameAfterKey()
    {
        string path = Path.Combine(Path.GetTempPath(), $"panel_{Guid.NewGuid():N}.json");
        File.WriteAllText(path, "{\"job\":\"도사\"}");
        double now = 1000.0;
        var eng = new Engine(Settings.Load(path))
        { Now = () => now, GameOk = () => true, HeldModsFn = () => new List<string>(), WinHeldFn = () => false, PanelOn = true };
        File.Delete(path);
        var img = Panel((NameA, "27"));
        // 패널을 읽고 있던 중에 (빈 패널) 키를 누름
        eng.Q.Enqueue(("panel", now - 0.2, new List<PanelReader.Line>()));
        eng.OnPress("1");                      // 백호의희원 (계산식 스킬: 줄이 나타나면 패널 초를 따름)
        eng.Tick();
        // 같은 줄을 두 번 보면 이름 모양을 배우고 바를 그 초로 맞춤
        foreach (double dt in new[] { 0.3, 0.6 })
        {
            now = 1000.0 + dt;
            eng.Q.Enqueue(("panel", now, PanelReader.Read(img, eng.PanelNamesCopy())));
            eng.Tick();
        }
        Assert.Contains("백호의희원", eng.PanelNames.Keys);
        Assert.Equal(now + 27 - 0.5, eng.Skills.First(s => s.N == "백호의희원").Until, 3);
        Assert.Equal("백호의희원", PanelReader.Read(img, eng.PanelNamesCopy())[0].Name);
    }
}
