/*
 * Builds Avalonia control and data templates in code for the main window. The tab control template
 * puts a horizontally scrolling header strip between two arrow buttons above the selected content.
 * The cell templates come in pairs for each row property: a read-only text cell and a combo box
 * editor bound to that same property. Every editor comes from one combo factory, which hooks the
 * shared selection handler. Its choices come either from a fixed list or from a list property on
 * the window.
 */
using System.Linq;
using System.Net.Http;
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace AntennaDesigner;

public partial class MainWindow : Window
{
    // Fill of the arrows on the tab strip scroll buttons.
    static readonly IBrush TabArrowBrush = new ImmutableSolidColorBrush(0xFF5B9BD5);

    // Tab control template: the header strip scrolls horizontally, with arrow buttons on both sides.
    static IControlTemplate CreateScrollingTabControlTemplate()
    {
        return new FuncControlTemplate<TabControl>((tabs, scope) =>
        {
            var root = new DockPanel();
            var border = new Border { Child = root };
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));

            var header = new DockPanel();
            // The header docks at the top, and the content presenter, as the root's last child,
            // fills the rest.
            header.SetValue(DockPanel.DockProperty, Dock.Top, BindingPriority.Template);
            root.Children.Add(header);

            // Both buttons are added before the scroll viewer, so the viewer, as the header's last
            // child, fills the space between the arrows.
            header.Children.Add(CreateTabScrollButton("TabLeft", Dock.Left, "M6,0 L0,6 L6,12 Z", scope));
            header.Children.Add(CreateTabScrollButton("TabRight", Dock.Right, "M0,0 L6,6 L0,12 Z", scope));

            var scroll = new ScrollViewer { Name = "TabScroll" }.RegisterInNameScope(scope);
            // Hidden still allows horizontal scrolling with no visible bar, while Disabled keeps
            // the strip from scrolling vertically.
            scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden, BindingPriority.Template);
            scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled, BindingPriority.Template);
            // PART_ItemsPresenter and PART_SelectedContentHost are the part names TabControl looks
            // up in its template.
            var items = new ItemsPresenter { Name = "PART_ItemsPresenter" }.RegisterInNameScope(scope);
            items.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));
            scroll.Content = items;
            header.Children.Add(scroll);

            var content = new ContentPresenter { Name = "PART_SelectedContentHost" }.RegisterInNameScope(scope);
            // The tab control's Padding becomes the margin around the selected content only, so
            // the header strip gets none.
            content.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            content.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(TabControl.HorizontalContentAlignmentProperty));
            content.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(TabControl.VerticalContentAlignmentProperty));
            content.Bind(ContentPresenter.ContentProperty, new TemplateBinding(TabControl.SelectedContentProperty));
            content.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(TabControl.SelectedContentTemplateProperty));
            root.Children.Add(content);

            return border;
        });
    }

    static Button CreateTabScrollButton(string name, Dock dock, string arrow, INameScope scope)
    {
        // Registering in the template's name scope lets the button be found by name, as the scroll
        // viewer can.
        var button = new Button { Name = name }.RegisterInNameScope(scope);
        button.Classes.Add("tabscroll");
        button.SetValue(DockPanel.DockProperty, dock, BindingPriority.Template);
        // Buttons start hidden; because this is set at template priority, a later local value
        // overrides it.
        button.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
        button.SetValue(ToolTip.TipProperty, "More tabs", BindingPriority.Template);

        var path = new Avalonia.Controls.Shapes.Path();
        // The arrow geometry is a 6 by 12 triangle, and the caller's path decides whether it
        // points left or right.
        path.SetValue(Avalonia.Controls.Shapes.Path.DataProperty, Avalonia.Media.Geometry.Parse(arrow), BindingPriority.Template);
        path.SetValue(Avalonia.Controls.Shapes.Shape.FillProperty, TabArrowBrush, BindingPriority.Template);
        button.Content = path;
        return button;
    }

    // Read-only cell showing one property of the row.
    static IDataTemplate CreateCellTextTemplate(string path)
    {
        // Both lambda arguments are ignored, so the binding resolves against the cell's
        // DataContext, which must be the row object.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock();
            text.Classes.Add("cell");
            text.Bind(TextBlock.TextProperty, new Binding(path));
            return text;
        });
    }

    ComboBox CreateCellCombo(string path)
    {
        var combo = new ComboBox();
        combo.Classes.Add("cell");
        // The handler is attached before the binding, so it may also see the change made when the
        // bound value first arrives.
        combo.SelectionChanged += CellCombo_SelectionChanged;
        // SelectedItem binds two-way by default, so picking an item writes it back to the row
        // property named by path.
        combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(path));
        return combo;
    }

    // Layer editor whose choices come from a list on the window.
    IDataTemplate CreateLayerEditTemplate(string itemsPath)
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var combo = CreateCellCombo("Layer");
            // The cell's DataContext is the row, so the binding searches up to the MainWindow and
            // reads the choices list from it. For example, the shape editor reads LayerChoices and
            // the feed editor reads MetalChoices.
            combo.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(MainWindow) }
            });
            return combo;
        });
    }

    IDataTemplate CreateShapeLayerCellTemplate() => CreateCellTextTemplate("Layer");

    IDataTemplate CreateShapeLayerEditTemplate() => CreateLayerEditTemplate("LayerChoices");

    IDataTemplate CreateKindCellTemplate() => CreateCellTextTemplate("Kind");

    IDataTemplate CreateKindEditTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var combo = CreateCellCombo("Kind");
            // Every Kind editor gets the same ShapeKinds list object, not a copy.
            combo.ItemsSource = ShapeKinds;
            return combo;
        });
    }

    IDataTemplate CreateModeCellTemplate() => CreateCellTextTemplate("Mode");

    IDataTemplate CreateModeEditTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var combo = CreateCellCombo("Mode");
            // As with Kind, every Mode editor shares the single FeedModes list.
            combo.ItemsSource = FeedModes;
            return combo;
        });
    }

    IDataTemplate CreateFeedLayerCellTemplate() => CreateCellTextTemplate("Layer");

    IDataTemplate CreateFeedLayerEditTemplate() => CreateLayerEditTemplate("MetalChoices");
}
