using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;

namespace AntennaDesigner;

public partial class MainWindow
{
    /// <summary>The rows of <paramref name="list"/> that are selected in the
    /// grid or whose name is among the drawn ones, in list order.</summary>
    internal static List<T> SelectedOrDrawn<T>(DataGrid grid, IEnumerable<T> list,
        IReadOnlyCollection<string> drawn, System.Func<T, string> name)
        => list.Where(x => grid.SelectedItems.Contains(x) || drawn.Contains(name(x))).ToList();
}
