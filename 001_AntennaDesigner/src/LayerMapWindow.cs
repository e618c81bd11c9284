using AntennaCore.Model;
using Avalonia.Controls;
using Avalonia.Layout;

namespace AntennaDesigner;

/// <summary>Layer mapping of an imported file: every imported layer is pointed at a layer of this design, or left out. The stackup of the design is kept.</summary>
public sealed class LayerMapWindow : Window
{
	/// <summary>
	/// This is the last item in every combo. Map turns it into null, which means the layer is
	/// dropped.
	/// </summary>
	public const string LeaveOut = "(leave out)";

	private readonly List<(string From, ComboBox To)> _rows = new();

	/// <summary>Old layer → this design's layer, or null for a layer that is left out.</summary>
	public Dictionary<string, string?> Map => _rows.ToDictionary(r => r.From, r => r.To.SelectedItem as string is { } s and not LeaveOut ? s : null);

	/// <summary>The names the imported file's own geometry is on, board outline excluded.</summary>
	public static List<string> ImportedLayers(AntennaProject imported)
	{
		// The declared metal layers come first, in their order. After them come the layers that
		// only shapes or vias use, in the order they are first seen, without duplicates. Empty
		// names and the "Board" outline are skipped.
		var names = imported.MetalLayerNames.ToList();

		foreach (var name in imported.Shapes.Select(s => s.Layer).Concat(imported.Vias.SelectMany(v => new[] { v.FromLayer, v.ToLayer })))
			if (!string.IsNullOrEmpty(name) && name != "Board" && !names.Contains(name))
				names.Add(name);
		return names;
	}

	/// <summary>True when any imported layer is not one this design already has.</summary>
	public static bool Needed(AntennaProject imported, AntennaProject design)
	{
		var have = design.MetalLayerNames.ToHashSet();
		// This is false when the imported file has no layers at all.
		return ImportedLayers(imported).Any(n => !have.Contains(n));
	}

	public LayerMapWindow(AntennaProject imported, AntennaProject design, string file)
	{
		DialogKit.Dialog(this, "Layers of the imported file", 520);
		CanResize = false;

		var from = ImportedLayers(imported);
		var to = design.MetalLayerNames.ToList();

		// All the combos share this one list.
		var offered = to.Append(LeaveOut).ToList();

		var grid = new Grid { ColumnDefinitions = new("Auto,16,*") };
		grid.Children.Add(Header("Imported layer", 0));
		grid.Children.Add(Header("Layer of the design", 2));
		grid.RowDefinitions.Add(new(GridLength.Auto));

		for (var i = 0; i < from.Count; i++)
		{
			var name = from[i];
			// A name the design already has is kept. Other layers are spread by position. With 4
			// imported and 3 design layers, i*2/3 rounds to 0,1,1,2. A single imported layer goes
			// to the first design layer, which avoids dividing by zero.
			var guess = to.Contains(name) ? name : to.Count == 0 ? LeaveOut
				: from.Count == 1 ? to[0] : to[(int) Math.Round(i * (to.Count - 1.0) / (from.Count - 1))];

			var combo = new ComboBox { ItemsSource = offered, SelectedItem = guess, MinWidth = 180, Margin = new(0, 3) };
			// Row 0 holds the headers, so imported layer i sits in row i+1.
			grid.RowDefinitions.Add(new(GridLength.Auto));
			var left = new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center };
			Grid.SetRow(left, i + 1);
			Grid.SetRow(combo, i + 1);
			Grid.SetColumn(combo, 2);
			grid.Children.Add(left);
			grid.Children.Add(combo);
			_rows.Add((name, combo));
		}

		var import = new Button { Content = "Import", IsDefault = true, Padding = new(18, 3) };
		import.Click += (_, _) => Close(true);

		Content = new StackPanel
		{
			Margin = new(14),
			Children =
			{
				new TextBlock
				{
					Text = $"The layers of {file} have other names than the layers of the design. Choose the layer of the design each one goes on (the stackup of the design is kept).",
					TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new(0, 0, 0, 12)
				},
				grid,
				new StackPanel
				{
					Orientation = Orientation.Horizontal,
					HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 16, 0, 0),
					Children = { import, DialogKit.CancelButton(this, "Cancel", new(14, 3), new(8, 0, 0, 0)) }
				}
			}
		};
	}

	private static TextBlock Header(string text, int column) => new() { Text = text, FontWeight = Avalonia.Media.FontWeight.SemiBold, Margin = new(0, 0, 0, 4), [Grid.ColumnProperty] = column };

	/// <summary>Puts every imported shape and via on its layer of the design. Those on a layer that is left out are dropped.</summary>
	public static void Apply(AntennaProject imported, Dictionary<string, string?> map)
	{
		// An empty name, or a name with no row, comes back unchanged. A row set to leave out gives
		// null.
		string? To(string? n) => !string.IsNullOrEmpty(n) && map.TryGetValue(n, out var t) ? t : n;

		// The loop runs over a copy, because shapes are removed from the list inside it.
		foreach (var shape in imported.Shapes.ToList())
		{
			// The outline is never moved or dropped.
			if (shape.Layer == "Board") continue;

			if (To(shape.Layer) is { } moved)
				shape.Layer = moved;
			else
				imported.Shapes.Remove(shape);
		}

		foreach (var via in imported.Vias.ToList())
		{
			// A via is kept only when both ends map to a layer. If either end is left out, the
			// whole via is dropped.
			if (To(via.FromLayer) is { } from && To(via.ToLayer) is { } to)
				(via.FromLayer, via.ToLayer) = (from, to);
			else
				imported.Vias.Remove(via);
		}
	}
}
