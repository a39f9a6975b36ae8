using System.Text.Json.Nodes;
using Misazo;

public class HotkeyReaderTests
{
    static readonly List<string> Names = ["파력무참진", "진백호령", "일격", "돌진", "위압"];

    static string Pairs(HotkeyReader.Result r) => string.Join(" ", r.Rows.Select(x => x.Name + "=" + x.Key));

    [Fact]
    public void ReadsWindowByOcr()
    {
        var img = Pics.HotkeyWindow();
        var words = HotkeyReader.OcrWords(img);
        var res = HotkeyReader.Read(img, Names, words, null, null);
        Assert.Equal("파력무참진=Shift+5 진백호령=Q 일격=f1 돌진=", Pairs(res));
        Assert.All(res.Rows.Take(3), r => Assert.Equal("글자 인식", r.How));
        Assert.Equal(["파력무참진", "진백호령", "일격", "돌진"], res.Learned.Select(l => l.Item1));
        // 목록에 없는 이름은 줄에서 빠지고 Unknown 에 남는다
        var less = HotkeyReader.Read(img, [.. Names.Where(n => n != "진백호령")], words, null, null);
        Assert.Equal(["진백호령"], less.Unknown);
        Assert.DoesNotContain(less.Rows, r => r.Name == "진백호령");
    }

    [Fact]
    public void ReadsWindowByLearnedLooksWithoutOcr()
    {
        var img = Pics.HotkeyWindow();
        var first = HotkeyReader.Read(img, Names, HotkeyReader.OcrWords(img), null, null);
        // 설정에 남기는 모양 (이름 → PNG base64) 그대로
        var kg = new JsonObject(); var ng = new JsonObject();
        foreach (var r in first.Rows.Where(r => r.Glyph != null)) kg[r.Key] = r.Glyph!.ToPngBase64();
        foreach (var (n, g) in first.Learned) ng[n] = g.ToPngBase64();
        var res = HotkeyReader.Read(img, Names, null, kg, ng);
        Assert.Equal("파력무참진=Shift+5 진백호령=Q 일격=f1 돌진=", Pairs(res));
        Assert.Equal("모양 비교", res.Rows[0].How);
        // 기억한 모양이 없으면 아무 줄도 못 읽는다
        Assert.Empty(HotkeyReader.Read(img, Names, null, null, null).Rows);
    }

    [Fact]
    public void OcrStripReadsOneTextPerGlyph()
    {
        var img = Pics.HotkeyWindow();
        var glyphs = HotkeyReader.Read(img, Names, HotkeyReader.OcrWords(img), null, null).Rows.Where(r => r.Glyph != null).Select(r => r.Glyph!).ToList();
        Assert.Equal(["Shift+5", "Q", "f1"], HotkeyReader.OcrStrip(glyphs).Select(HotkeyReader.ParseKey));
    }

    [Theory]
    [InlineData("q", "Q")]
    [InlineData("F1", "f1")]
    [InlineData("f1O", "f10")]
    [InlineData("Num 3", "Num3")]
    [InlineData("Num+", "Num+")]
    [InlineData("shift + 5", "Shift+5")]
    [InlineData("Shiftt5", "Shift+5")]
    [InlineData("Shift+Ctrl+q", "Ctrl+Shift+Q")]
    [InlineData("PageUp", "PgUp")]
    [InlineData("O", "O")]
    [InlineData("Shift", null)]
    [InlineData("마법", null)]
    public void ParseKeyRules(string text, string? key) => Assert.Equal(key, HotkeyReader.ParseKey(text));
}
