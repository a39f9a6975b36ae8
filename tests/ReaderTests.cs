/*
 * Screen readers on pictures drawn from their own templates: MessageReader's chat lines and their
 * end templates, NumberReader's green digits and grouping, FailNum's "N초" and the OCR stand-in's
 * FailSeconds on rendered text.
 */
using Misazo;

public class ReaderTests
{
    [Fact]
    public void ChatLinesAreNamedByTheirEnds()
    {
        var lines = MessageReader.ReadLines(Pics.Chat(("fail", 12), ("ok", null), ("miss", null)));
        Assert.Equal(new[] { "fail", "ok", "miss" }, lines.Select(l => l.Kind));
        // 못 씀 줄의 잘라 낸 글에서 「N초」를 읽는다
        Assert.Equal(12, FailNum.Read(lines[0].FailCrop!));
        Assert.Null(lines[2].FailCrop);
    }

    [Fact]
    public void BuffLineNeedsPaidTailOnTheLineAbove()
    {
        Assert.Null(MessageReader.ReadLines(Pics.Chat(("buffon", null))).Single().Kind);
        Assert.Equal("buffon", MessageReader.ReadLines(Pics.Chat(("patail", null), ("buffon", null)))[1].Kind);
    }

    [Fact]
    public void GreenDigitsRead() => Assert.Equal(1234, NumberReader.Read(Pics.Green("1234")));

    [Fact]
    public void DigitGroupsMustBeThrees()
    {
        Assert.Equal(12345, NumberReader.Read(Pics.Green("12,345")));
        Assert.Null(NumberReader.Read(Pics.Green("12,34")));
        Assert.Null(NumberReader.Read(Pics.Green("1234,567")));
    }

    [Fact]
    public void FailNumReadsSecondsBeforeCho() => Assert.Equal(37, FailNum.Read(Pics.Num(37)));

    [Fact]
    public void FailNumNeedsSpaceAfterChoAndAtMostFourDigits()
    {
        // 「초」 바로 뒤 띠(5칸 안)에 글자가 있으면 못 읽고, 그 뒤면 읽는다
        GrayImage Then(int gap)
        {
            var n = Pics.Num(37);
            var m = new GrayImage(n.Width + gap + 12, n.Height);
            m.Paste(n, 0, 0);
            m.Paste(Pics.Num(1).Crop(0, 0, 12, n.Height), n.Width + gap, 0);
            return m;
        }
        Assert.Null(FailNum.Read(Then(0)));
        Assert.Equal(37, FailNum.Read(Then(14)));
        Assert.Null(FailNum.Read(Pics.Num(12345)));
    }

    [Fact]
    public void OcrReadsSecondsOfRenderedLine() => Assert.Equal(12, Ocr.FailSeconds(Pics.Text("12초 후에")));
}
