namespace Garvora.Pos.App.Design.Commands;

using Garvora.Pos.App.Design.Shell;

/// <summary>The "+N more" well's list placement and the overlap separation pass.
/// Pure, Avalonia-free.</summary>
public static class PosDesignMoreList
{
    /// <summary>Placement of the N leftover rows around the More action box: BELOW the action when they all fit
    /// there or below has at least as much room, ABOVE otherwise. Columns grow LEFT from the action's right edge,
    /// or run from its left edge when the canvas runs out. Returns the canvas position of the frame with its
    /// rows and columns.</summary>
    public static (double X, double Y, int Rows, int Cols) Placement(PosDesignBox anchor, int n,
                                                                    double w, double rowH,
                                                                    double layerW, double layerH)
    {
        // Room below leaves a 4-unit gap from the action and a 4-unit margin at the canvas edge;
        // above uses the same two.
        double below = layerH - (anchor.Bottom + 4) - 4;
        double above = anchor.Y - 4 - 4;
        // Example: n=5, rowH=40, below=150, above=300: 200 exceeds 150 and 150 is less than 300,
        // so the list goes above.
        bool whole = n * rowH <= below || below >= above;
        double height = whole ? below : above;
        int rows = Math.Max(1, (int)Math.Floor(height / rowH));
        if (height < rowH)
            // Less than one row of room: every row goes into a single column.
            rows = Math.Max(1, n);
        // Example: 10 rows in a height for 7 give 2 columns, the second holding 3.
        int cols = (int)Math.Ceiling(n / (double)rows);
        double contentH = Math.Min(n, rows) * rowH;
        double y = height < rowH
            ? Math.Max(4, anchor.Y - 4 - contentH)
            : whole ? anchor.Bottom + 4 : anchor.Y - 4 - contentH;
        // Right edges line up with the action: Right=500 and 2 columns of 180 give x=140.
        double x = anchor.Right - cols * w;
        if (x < 4) x = Math.Min(anchor.X, layerW - cols * w - 4);
        // The final clamp keeps a 4-unit margin at left and top, even if the frame then overruns
        // the right or bottom.
        return (Math.Max(4, x), Math.Max(4, y), rows, cols);
    }

    /// <summary>Separation pass: every overlapping pair is split at the midpoint between their centres, along
    /// the axis on which the centres lie further apart (vertical on a tie). The box before the seam is cut back
    /// to it and the box after it starts there; no side shrinks below one unit. Returns a new list.</summary>
    public static List<PosDesignBox> Separate(IReadOnlyList<PosDesignBox> boxes)
    {
        List<PosDesignBox> b = [.. boxes];
        for (int i = 0; i < b.Count; i++)
            for (int j = i + 1; j < b.Count; j++)
            {
                PosDesignBox p = b[i], q = b[j];
                if (p.X >= q.Right || q.X >= p.Right || p.Y >= q.Bottom || q.Y >= p.Bottom) continue;
                // Example: equal X, centres at Y 50 and 110: the seam is 80, the upper box ends
                // there and the lower starts there.
                if (Math.Abs(p.CenterY - q.CenterY) >= Math.Abs(p.CenterX - q.CenterX))
                {
                    // Stacked boxes: the seam runs horizontally through the midpoint of the centres.
                    double seam = (p.CenterY + q.CenterY) / 2;
                    (int top, int bottom) = p.CenterY <= q.CenterY ? (i, j) : (j, i);
                    var t = b[top]; t.H = Math.Max(1, seam - b[top].Y); b[top] = t;
                    // Bottom is read from the stored box before Y moves, so the lower box keeps
                    // its old bottom edge.
                    var u = b[bottom]; u.Y = seam; u.H = Math.Max(1, b[bottom].Bottom - seam); b[bottom] = u;
                }
                else
                {
                    double seam = (p.CenterX + q.CenterX) / 2;
                    (int left, int right) = p.CenterX <= q.CenterX ? (i, j) : (j, i);
                    var l = b[left]; l.W = Math.Max(1, seam - b[left].X); b[left] = l;
                    // Right is read from the stored box before X moves, so the right box keeps its
                    // old right edge.
                    var r = b[right]; r.X = seam; r.W = Math.Max(1, b[right].Right - seam); b[right] = r;
                }
            }
        return b;
    }
}
