/*
 * Builds cooldown-bar layouts from nested blocks, each holding a size and item rectangles in its
 * own coordinates. Cell and Space make leaves, while Row, Col and Grid shift each child's items
 * through Put and then set the parent's size, so nesting yields final rectangles at the outermost
 * block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Misazo.App.CoolBar;

/// <summary>레이아웃 요소</summary>
internal sealed record LayItem(ItemKind Kind, Rectangle R, int Idx = -1, bool BuffMark = false);

/// <summary>레이아웃 블록(내부 좌표 기준)</summary>
internal sealed class Blk
{
    public int W, H;
    public readonly List<LayItem> Items = new List<LayItem>();

    public static Blk Empty() => new Blk();

    /// <summary>
    /// Copies the child's items shifted by (x, y) and leaves W and H unchanged, so callers set the
    /// size.
    /// </summary>
    public void Put(Blk b, int x, int y)
    {
        foreach (var it in b.Items)
        {
            Items.Add(it with { R = new Rectangle(it.R.X + x, it.R.Y + y, it.R.Width, it.R.Height) });
        }
    }

    public static Blk Cell(int i, int z, bool mark = false) => new Blk
    {
        W = z,
        H = z,
        Items = { new LayItem(ItemKind.Cell, new Rectangle(0, 0, z, z), i, mark) }
    };

    public static Blk Space(int w, int h) => new Blk { W = w, H = h };

    public static Blk Row(IEnumerable<(Blk b, int gap, int marR, int marT, int marB, bool stretch)> kids)
    {
        var list = kids.ToList();
        // Row height is the tallest child plus its top and bottom margins, and an empty row is
        // zero.
        var blk = new Blk { H = list.Count == 0 ? 0 : list.Max(k => k.b.H + k.marT + k.marB) };
        int x = 0;
        foreach (var k in list)
        {
            x += k.gap;
            // Centring uses integer division: height 30, margins 2 and 2, child 20 gives dy 2 + 3
            // = 5.
            int dy = k.stretch
                ? k.marT
                : k.marT + ((blk.H - k.marT - k.marB - k.b.H) / 2);
            blk.Put(k.b, x, dy);
            // marR is added after the child's width, so it spaces the next child.
            x += k.b.W + k.marR;
        }
        blk.W = x;
        return blk;
    }

    public static Blk Col(IEnumerable<(Blk b, int marL, int gap, int marB)> kids)
    {
        var blk = new Blk();
        int y = 0;
        foreach (var k in kids)
        {
            y += k.gap;
            blk.Put(k.b, k.marL, y);
            blk.W = Math.Max(blk.W, k.marL + k.b.W);
            // Each child's gap goes above it and marB below it.
            y += k.b.H + k.marB;
        }
        blk.H = y;
        return blk;
    }

    public static Blk Grid(IEnumerable<(int r, int c, Blk b, int marL, int marT, bool stretch)> kids)
    {
        var list = kids.ToList();
        var blk = new Blk();
        if (list.Count == 0) return blk;

        int nrow = list.Max(k => k.r) + 1, ncol = list.Max(k => k.c) + 1;
        var cols = new int[ncol];
        var rows = new int[nrow];
        foreach (var k in list)
        {
            // Column width counts marL on both sides, while row height adds only marT.
            cols[k.c] = Math.Max(cols[k.c], k.b.W + 2 * k.marL);
            rows[k.r] = Math.Max(rows[k.r], k.b.H + k.marT);
        }

        foreach (var k in list)
        {
            int left = cols.Take(k.c).Sum();
            int top = rows.Take(k.r).Sum();
            // Columns 40 and 50, c 1, marL 5, width 30 gives dx 40 + 5 + 5 = 50.
            int dx = left + k.marL + ((cols[k.c] - 2 * k.marL - k.b.W) / 2);
            int dy = top + k.marT + (k.stretch ? 0 : (rows[k.r] - k.marT - k.b.H) / 2);
            blk.Put(k.b, dx, dy);
        }

        blk.W = cols.Sum();
        blk.H = rows.Sum();
        return blk;
    }
}
