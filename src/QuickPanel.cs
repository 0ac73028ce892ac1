/*
 * Draws a vertically centred start screen (heading, tip line, a grid of icon tiles, then one or
 * two rows of text chips) and turns clicks on them into each item's go action. Every paint
 * rebuilds the hits list in drawing order: tiles first, then example chips, then recent chips. The
 * mouse handlers find hover and click targets by index into that list, so hit-testing always
 * matches the most recent paint. TestClick instead invokes actions straight from the three lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Garrario
{

// 초기 화면 — 사용자가 말하지 않아도 "무엇을 할 수 있는지"가 한눈에 보이게 한다.
// 큰 바로가기 + 이렇게 쳐도 찾아요 + 최근 검색. 입력창은 건드리지 않는다.
internal sealed class QuickPanel : Control
{
    /// <summary>
    /// go may be null; clicking such an item does nothing, and TestClick returns false for it.
    /// </summary>
    public sealed class Tile { public string glyph, title, sub; public Action go; }
    public sealed class Chip { public string text; public Action go; }

    public readonly List<Tile> tiles = new List<Tile>();
    public readonly List<Chip> examples = new List<Chip>();
    public readonly List<Chip> recents = new List<Chip>();
    public string head = "무엇을 찾을까요?";
    public string lead = "이름 일부만 쳐도 바로 나와요 — 띄어쓰기·오타·초성·한영 몰라도 괜찮아요";

    /// <summary>
    /// Shared by every instance and left null when neither icon font is available; tiles then show
    /// an empty circle with no glyph.
    /// </summary>
    private static Font icoFont;
    /// <summary>
    /// Each entry pairs a drawn rectangle with its action. Tiles take the first slots, then the
    /// chips that actually fit.
    /// </summary>
    private readonly List<KeyValuePair<Rectangle, Action>> hits = new List<KeyValuePair<Rectangle, Action>>();
    /// <summary>
    /// Index into hits of the item under the mouse, or -1 when there is none.
    /// </summary>
    private int hover = -1;

    public QuickPanel()
    {
        // This call clears Selectable along with the other flags, and the next call sets all but
        // Selectable again. The net result is that only Selectable is off, so the panel never
        // takes focus.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
               | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, false);
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
               | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false;
        if (icoFont == null)
            foreach (var n in new[] { "Segoe Fluent Icons", "Segoe MDL2 Assets" })
                try { var f = new Font(n, 14f); if (f.Name == n) { icoFont = f; break; } f.Dispose(); } catch { }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        // Cleared on every paint so that only regions drawn this time can be hovered or clicked.
        hits.Clear();
        var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        int W = Width;

        int gap = T.D(12);
        int tw = T.D(236), th = T.D(66);
        // Fits as many tiles of width tw as the width minus T.D(40) allows, clamped to between 1
        // and 3 columns.
        int cols = Math.Max(1, Math.Min(3, (W - T.D(40) + gap) / (tw + gap)));
        // Ceiling division: 7 tiles in 3 columns gives (7+2)/3 = 3 rows.
        int rows = (tiles.Count + cols - 1) / cols;
        int gridW = cols * tw + (cols - 1) * gap;
        int x0 = Math.Max(T.D(20), (W - gridW) / 2);

        int hH = T.D(34), lH = T.D(30);
        int gridH = rows * th + Math.Max(0, rows - 1) * gap;
        int rowH = T.D(70);
        // Must add up the same heights the drawing below uses, counting the second chip row only
        // when recents exist, or the vertical centring drifts.
        int blockH = hH + lH + T.D(18) + gridH + T.D(26) + rowH + (recents.Count > 0 ? rowH : 0);
        int y = Math.Max(T.D(16), (Height - blockH) / 2);

        TextRenderer.DrawText(g, head, T.F(15, true), new Rectangle(0, y, W, hH), T.Fg,
            flags | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        y += hH;
        TextRenderer.DrawText(g, lead, T.Body, new Rectangle(T.D(10), y, W - T.D(20), lH), T.Sub,
            flags | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        y += lH + T.D(18);

        for (int i = 0; i < tiles.Count; i++)
        {
            var t = tiles[i];
            var r = new Rectangle(x0 + (i % cols) * (tw + gap), y + (i / cols) * (th + gap), tw, th);
            // The slot equals this item's index in hits, so comparing it with hover from the last
            // mouse move picks the highlight.
            int slot = hits.Count;
            hits.Add(new KeyValuePair<Rectangle, Action>(r, t.go));
            using (var p = T.Round(r, T.D(12)))
            {
                using (var b = new SolidBrush(hover == slot ? T.AccSoft : T.Soft)) g.FillPath(b, p);
                if (hover == slot) using (var bd = new Pen(T.Acc, T.D(1.5f))) g.DrawPath(bd, p);
            }
            int ico = T.D(38);
            var ir = new Rectangle(r.X + T.D(14), r.Y + (th - ico) / 2, ico, ico);
            using (var b = new SolidBrush(T.Bg)) g.FillEllipse(b, ir);
            if (icoFont != null)
                TextRenderer.DrawText(g, t.glyph, icoFont, ir, T.Acc,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            int tx = ir.Right + T.D(12);
            int tr = r.Right - tx - T.D(10);
            TextRenderer.DrawText(g, t.title, T.BodyB, new Rectangle(tx, r.Y + T.D(12), tr, T.D(22)), T.Fg,
                flags | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, t.sub, T.Small, new Rectangle(tx, r.Y + T.D(34), tr, T.D(20)), T.Sub,
                flags | TextFormatFlags.VerticalCenter);
        }

        y += gridH + T.D(26);
        y = ChipRow(g, "이렇게 쳐도 찾아요", examples, x0, gridW, y);
        if (recents.Count > 0) ChipRow(g, "최근 검색", recents, x0, gridW, y);
    }

    private int ChipRow(Graphics g, string label, List<Chip> list, int x0, int w, int y)
    {
        var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        TextRenderer.DrawText(g, label, T.Small, new Rectangle(x0, y, w, T.D(20)), T.Sub, flags);
        y += T.D(24);
        int x = x0, ch = T.D(30);
        foreach (var c in list)
        {
            int cw = TextRenderer.MeasureText(g, c.text, T.Body, Size.Empty, TextFormatFlags.NoPadding).Width + T.D(26);
            // Stops at the first chip that would overflow the grid width. Every later chip in the
            // list is neither drawn nor clickable, even a shorter one.
            if (x + cw > x0 + w) break;
            var r = new Rectangle(x, y, cw, ch);
            int slot = hits.Count;
            hits.Add(new KeyValuePair<Rectangle, Action>(r, c.go));
            using (var p = T.Round(r, ch / 2))
            {
                using (var b = new SolidBrush(hover == slot ? T.AccSoft : T.Bg)) g.FillPath(b, p);
                using (var bd = new Pen(hover == slot ? T.Acc : T.Line, T.D(1f))) g.DrawPath(bd, p);
            }
            TextRenderer.DrawText(g, c.text, T.Body, r, hover == slot ? T.Acc : T.Fg,
                flags | TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
            x += cw + T.D(8);
        }
        // Returns the top of the next row, leaving a T.D(16) gap below the chips.
        return y + ch + T.D(16);
    }

    private int Hit(Point p)
    {
        for (int i = 0; i < hits.Count; i++) if (hits[i].Key.Contains(p)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int h = Hit(e.Location);
        // Repaints only when the target changes, not on every mouse move.
        if (h != hover) { hover = h; Cursor = h >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        if (hover != -1) { hover = -1; Invalidate(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        int h = Hit(e.Location);
        // Uses the rectangles recorded by the last paint.
        if (h >= 0 && hits[h].Value != null) hits[h].Value();
    }

    // 버튼을 누르는 것과 같은 경로 — 타일·예시·최근 검색 순서의 번호로 누른다.
    public bool TestClick(int n)
    {
        var all = new List<Action>();
        foreach (var t in tiles) all.Add(t.go);
        foreach (var c in examples) all.Add(c.go);
        foreach (var c in recents) all.Add(c.go);
        // Numbering runs over every item in all three lists, including chips ChipRow left undrawn.
        // Once a row overflows, n therefore no longer matches a hits index.
        if (n < 0 || n >= all.Count || all[n] == null) return false;
        all[n]();
        return true;
    }
}
}
