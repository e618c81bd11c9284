namespace AntennaCore.Geometry;

/// <summary>Join, align and spread of a selection: the moves, from the items' drawn bounds.</summary>
public static class Arrange
{
    /// <summary>The box around all the bounds; null when there are none.</summary>
    public static Bounds? Around(IEnumerable<Bounds> bounds) =>
        bounds.Aggregate((Bounds?)null, (all, b) => all is null ? b : all.Union(b));

    /// <summary>
    /// The move that puts the group against the side of the reference it lies towards, edge to edge:
    /// along x when the gap between them is wider along x than along y, else along y.
    /// </summary>
    public static (double Dx, double Dy) Join(Bounds reference, Bounds group)
    {
        double cx = (group.MinX + group.MaxX - reference.MinX - reference.MaxX) / 2;
        double cy = (group.MinY + group.MaxY - reference.MinY - reference.MaxY) / 2;
        double gapX = Math.Abs(cx) - (group.Width + reference.Width) / 2;
        double gapY = Math.Abs(cy) - (group.Height + reference.Height) / 2;
        return gapX >= gapY
            ? (cx >= 0 ? reference.MaxX - group.MinX : reference.MinX - group.MaxX, 0)
            : (0, cy >= 0 ? reference.MaxY - group.MinY : reference.MinY - group.MaxY);
    }

    /// <summary>The move that lines the item up with the box around: an edge, or the centre (x) or middle (y).</summary>
    public static (double Dx, double Dy) Align(AlignKind kind, Bounds around, Bounds item) => kind switch
    {
        AlignKind.Left => (around.MinX - item.MinX, 0),
        AlignKind.Right => (around.MaxX - item.MaxX, 0),
        AlignKind.Centre => ((around.MinX + around.MaxX - item.MinX - item.MaxX) / 2, 0),
        AlignKind.Top => (0, around.MaxY - item.MaxY),
        AlignKind.Bottom => (0, around.MinY - item.MinY),
        _ => (0, (around.MinY + around.MaxY - item.MinY - item.MaxY) / 2),
    };

    /// <summary>
    /// The moves, in the order of the items, that leave the outer two (by centre along the axis) where
    /// they are and place the others between them, in their order, with equal gaps.
    /// </summary>
    public static List<(double Dx, double Dy)> Spread(List<(object Item, Bounds Bounds)> items, bool horizontal)
    {
        var moves = items.Select(_ => (Dx: 0.0, Dy: 0.0)).ToList();
        if (items.Count < 3) return moves;
        double Lo(Bounds b) => horizontal ? b.MinX : b.MinY;
        double Size(Bounds b) => horizontal ? b.Width : b.Height;
        var order = Enumerable.Range(0, items.Count).OrderBy(k => Lo(items[k].Bounds) + Size(items[k].Bounds) / 2).ToList();
        Bounds first = items[order[0]].Bounds, last = items[order[^1]].Bounds;
        double gap = (Lo(last) + Size(last) - Lo(first) - order.Sum(k => Size(items[k].Bounds))) / (items.Count - 1);
        double at = Lo(first) + Size(first) + gap;
        foreach (int k in order.Skip(1).SkipLast(1))
        {
            double d = at - Lo(items[k].Bounds);
            moves[k] = horizontal ? (d, 0) : (0, d);
            at += Size(items[k].Bounds) + gap;
        }
        return moves;
    }
}
