/*
 * Pictures for the reader and engine tests, drawn from the readers' own templates: chat lines from
 * MessageReader.Tpls (text grey on white), "N초" from FailNum's glyph rows, green mana digits from
 * NumberReader's 6×8 rows, and text rendered with System.Drawing for the OCR stand-in and the
 * game's hotkey window.
 */
using System.Drawing.Text;
using System.Reflection;
using Misazo;

// ProblemSnap·Telemetry·MessageReader.GyeokTpl 같은 정적 상태를 같이 쓰므로 시험을 차례로 돌린다
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>판독기 견본으로 그린 시험 그림</summary>
static class Pics
{
    public const int ChatW = 420;

    /// <summary>줄 끝 견본 (Tpls 의 이름, "patail" 은 PaTail)</summary>
    public static GrayImage Tpl(string kind) =>
        MessageReader.SigUnpack(kind == "patail" ? MessageReader.PaTail.B64 : MessageReader.Tpls.First(t => t.Token == kind).B64);

    /// <summary>FailNum 글자 줄로 그린 "N초" 마스크 (칸 크기 s)</summary>
    public static GrayImage Num(int n, int s = 2)
    {
        var syms = n.ToString().Select(c => c - '0').Append(10).ToList();
        var m = new GrayImage(((syms.Count - 1) * 6 + 12) * s, 10 * s);
        for (int k = 0; k < syms.Count; k++)
        {
            var rows = FailNum.Glyph(syms[k]);
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    if (rows[r][c] == '#')
                        for (int j = 0; j < s * s; j++) m[(k * 6 + c) * s + j % s, r * s + j / s] = 255;
        }
        return m;
    }

    /// <summary>채팅 창 그림: 줄마다 끝 견본 하나, Sec 가 있으면 줄 앞에 "N초"</summary>
    public static RgbImage Chat(params (string Kind, int? Sec)[] lines)
    {
        var img = new RgbImage(ChatW, 6 + lines.Length * 28);
        for (int i = 0; i < img.Data.Length; i++) img.Data[i] = 255;
        for (int i = 0; i < lines.Length; i++)
        {
            var t = Tpl(lines[i].Kind);
            Put(img, t, ChatW - 4 - t.Width, 4 + i * 28, 64, 64, 64);
            if (lines[i].Sec is int n) Put(img, Num(n), 4, 5 + i * 28, 64, 64, 64);
        }
        return img;
    }

    /// <summary>마스크의 잉크를 (r,g,b) 로 찍는다</summary>
    public static void Put(RgbImage img, GrayImage m, int x0, int y0, byte r, byte g, byte b)
    {
        for (int y = 0; y < m.Height; y++)
            for (int x = 0; x < m.Width; x++)
                if (m[x, y] > 127)
                {
                    int p = ((y0 + y) * img.Width + x0 + x) * 3;
                    img.Data[p] = r; img.Data[p + 1] = g; img.Data[p + 2] = b;
                }
    }

    /// <summary>초록 숫자 줄: NumberReader 의 6×8 견본을 2배로, ',' 는 낮은 쉼표 조각</summary>
    public static RgbImage Green(string text)
    {
        var tpl = ((string ch, string rows)[])typeof(NumberReader).GetField("Tpl", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var img = new RgbImage(text.Length * 16 + 4, 20);
        int x = 2;
        foreach (var ch in text)
        {
            var m = new GrayImage(ch == ',' ? 2 : 12, 16);
            if (ch == ',') { for (int y = 12; y < 16; y++) m[0, y] = m[1, y] = 255; }
            else
            {
                var rows = tpl.First(t => t.ch == ch.ToString()).rows.Split('|');
                for (int i = 0; i < 12 * 16; i++) if (rows[i / 12 / 2][i % 12 / 2] == '#') m[i % 12, i / 12] = 255;
            }
            Put(img, m, x, 2, 20, 200, 20);
            x += m.Width + 4;
        }
        return img;
    }

    /// <summary>단축키 창 그림: 머리글 '마법 이름' · '주 키' 아래 줄마다 이름과 키 (마지막 줄은 키 없음)</summary>
    public static RgbImage HotkeyWindow()
    {
        (string, string)[] rows = [("파력무참진", "Shift+5"), ("진백호령", "Q"), ("일격", "F1"), ("돌진", "")];
        using var bmp = new Bitmap(560, 80 + rows.Length * 56);
        using (var g = Graphics.FromImage(bmp))
        using (var font = new Font("Noto Sans CJK KR", 30, GraphicsUnit.Pixel))
        using (var ink = new SolidBrush(Color.FromArgb(40, 30, 20)))
        {
            g.Clear(Color.FromArgb(236, 226, 204));
            g.DrawString("마법 이름", font, ink, 20, 12);
            g.DrawString("주 키", font, ink, 360, 12);
            for (int i = 0; i < rows.Length; i++)
            {
                g.DrawString(rows[i].Item1, font, ink, 20, 80 + i * 56);
                g.DrawString(rows[i].Item2, font, ink, 360, 80 + i * 56);
            }
        }
        return RgbImage.FromBitmap(bmp);
    }

    /// <summary>글을 검은 글씨로 그려 잉크 마스크(잉크 255)로</summary>
    public static GrayImage Text(string s, int px = 20)
    {
        using var bmp = new Bitmap(px * s.Length + 16, px * 2);
        using (var g = Graphics.FromImage(bmp))
        using (var f = new Font("Noto Sans CJK KR", px, GraphicsUnit.Pixel))
        {
            g.Clear(Color.White);
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.DrawString(s, f, Brushes.Black, 4, 4);
        }
        var gray = GrayImage.FromBitmapL(bmp);
        return new GrayImage(gray.Width, gray.Height, gray.Data.Select(v => (byte)(255 - v)).ToArray());
    }
}
