/*
 * Builds, in code, the item panels and item templates for the editor window's option lists. Each
 * list lays out as a UniformGrid with a fixed column count. Each item becomes a button tile whose
 * classes, tooltip and icon geometry bind to the item's properties. ApplyOptionTemplates attaches
 * a panel and item-template pair to a named ItemsControl. Clicks go to the handler passed in.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace ScnShot.App.Views;

public partial class EditorWindow : Window
{
    // Draw options: three tiles per row.
    private static FuncTemplate<Panel?> DrawOptionsPanelTemplate() =>
        new(() => CreateOptionsGrid(3));

    /// <summary>
    /// Draw tiles skip the filledIcon binding and the icon class, so only the active state and
    /// hover styling change their look.
    /// </summary>
    private FuncDataTemplate<object> DrawOptionTemplate() =>
        new((_, _) => CreateOptionTile(OnDrawOptionClicked, bindFilledIcon: false, iconClass: null));

    // Shape options: four tiles per row.
    private static FuncTemplate<Panel?> ShapeOptionsPanelTemplate() =>
        new(() => CreateOptionsGrid(4));

    private FuncDataTemplate<object> ShapeOptionTemplate() =>
        new((_, _) => CreateOptionTile(OnShapeOptionClicked, bindFilledIcon: true, iconClass: "shapeIcon"));

    /// <summary>
    /// The secondary shape list reuses the primary list's four-column grid and its click handler.
    /// </summary>
    private static FuncTemplate<Panel?> SecondaryShapeOptionsPanelTemplate() =>
        new(() => CreateOptionsGrid(4));

    private FuncDataTemplate<object> SecondaryShapeOptionTemplate() =>
        new((_, _) => CreateOptionTile(OnShapeOptionClicked, bindFilledIcon: true, iconClass: "shapeIcon"));

    private void ApplyOptionTemplates(string itemsControlName, FuncTemplate<Panel?> panelTemplate, FuncDataTemplate<object> itemTemplate)
    {
        // A name that matches nothing, or matches a control that isn't an ItemsControl, is
        // silently ignored.
        if (this.FindControl<ItemsControl>(itemsControlName) is { } itemsControl)
        {
            itemsControl.ItemsPanel = panelTemplate;
            itemsControl.ItemTemplate = itemTemplate;
        }
    }

    private static UniformGrid CreateOptionsGrid(int columns)
    {
        var grid = new UniformGrid();
        // Set at Template priority, so a local value set on the grid later still overrides it.
        grid.SetValue(UniformGrid.ColumnsProperty, columns, BindingPriority.Template);
        return grid;
    }

    private static Button CreateOptionTile(EventHandler<RoutedEventArgs> onClick, bool bindFilledIcon, string? iconClass)
    {
        var tile = new Button();
        tile.Classes.Add("shapeTile");
        // These bindings resolve against the tile's DataContext, the bound item, which must expose
        // IsSelected, Tooltip and IconGeometry, plus ShowFilledPreview for shape tiles.
        tile.BindClass("active", new Binding("IsSelected"), null);
        if (bindFilledIcon)
            tile.BindClass("filledIcon", new Binding("ShowFilledPreview"), null);
        // Every tile gets the same handler, so the handler must tell items apart through its
        // sender.
        tile.Click += onClick;
        tile.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

        var icon = new Path();
        tile.Content = icon;
        if (iconClass != null)
            icon.Classes.Add(iconClass);
        icon.Bind(Path.DataProperty, new Binding("IconGeometry"));
        icon.Width = 16;
        icon.Height = 16;
        // The icon follows the tile's foreground, so hover/active styling recolors it.
        icon.Bind(Shape.StrokeProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) },
        });
        icon.StrokeThickness = 1.75;
        icon.StrokeLineCap = PenLineCap.Round;
        icon.StrokeJoin = PenLineJoin.Round;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        return tile;
    }
}
