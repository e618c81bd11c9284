/*
 * Builds the display and edit cell templates for grid columns. Display cells show a bound row
 * property as text. Edit cells are combo boxes whose selected item binds to that same property and
 * whose changes all go to CellCombo_SelectionChanged. Layer combos take their items from the
 * enclosing MainWindow, and the others from a list passed in.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace AntennaDesigner;

public partial class MainWindow
{
    // Display and editing cell templates for the layer, volume and stack grids.
    IDataTemplate ToLayerCell => TextCell("ToLayer");
    IDataTemplate ToLayerEditCell => LayerCombo("ToLayer");
    IDataTemplate FromLayerCell => TextCell("FromLayer");
    IDataTemplate FromLayerEditCell => LayerCombo("FromLayer");
    IDataTemplate ShapeCell => TextCell("Shape");
    IDataTemplate ShapeEditCell => ListCombo("Shape", VolumeShapes);
    IDataTemplate MaterialCell => TextCell("Material");
    IDataTemplate MaterialEditCell => ListCombo("Material", VolumeMaterials);
    IDataTemplate KindCell => TextCell("Kind");
    IDataTemplate KindEditCell => ListCombo("Kind", StackKinds);

    IDataTemplate TextCell(string path) => new FuncDataTemplate<object>((_, _) =>
    {
        var t = new TextBlock();
        t.Classes.Add("cell");
        // The path is resolved against the row's data context, so "Shape" reads that row's Shape
        // property.
        t.Bind(TextBlock.TextProperty, new Binding(path));
        return t;
    });

    ComboBox CellCombo(string path)
    {
        var c = new ComboBox();
        c.Classes.Add("cell");
        c.SelectionChanged += CellCombo_SelectionChanged;
        c.Bind(ComboBox.SelectedItemProperty, new Binding(path));
        return c;
    }

    // Layer choices come from the owning window.
    IDataTemplate LayerCombo(string path) => new FuncDataTemplate<object>((_, _) =>
    {
        var c = CellCombo(path);
        // FindAncestor walks up from the cell to the enclosing MainWindow, so the items appear
        // only once the combo sits inside that window.
        c.Bind(ItemsControl.ItemsSourceProperty, new Binding("MetalChoices")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(MainWindow) }
        });
        return c;
    });

    IDataTemplate ListCombo(string path, IEnumerable items) => new FuncDataTemplate<object>((_, _) =>
    {
        var c = CellCombo(path);
        // Every combo built from this template shares the same list instance.
        c.ItemsSource = items;
        return c;
    });
}
