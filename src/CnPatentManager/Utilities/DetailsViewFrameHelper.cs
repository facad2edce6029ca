/*
 * Adds a left border to each details-view grid that an attached SfDataGrid loads. It also gives
 * that grid a header style derived from its current one. ConditionalWeakTable instances serve as
 * weak sets, so grids are not kept alive by this class. Attach subscribes at most once per grid.
 * The border is reapplied on every load, but the header style is replaced only the first time a
 * given details grid is seen.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.Grid;

namespace CnPatentManager.Utilities;

public static class DetailsViewFrameHelper
{
    /// <summary>
    /// The values are dummies; only the presence of a key matters.
    /// </summary>
    private static readonly ConditionalWeakTable<SfDataGrid, object> AttachedGrids = new();
    private static readonly ConditionalWeakTable<SfDataGrid, object> StyledDetailsGrids = new();

    public static void Attach(SfDataGrid? grid)
    {
        if (grid == null) return;
        if (AttachedGrids.TryGetValue(grid, out _)) return;

        AttachedGrids.Add(grid, new object());
        grid.DetailsViewLoading += OnDetailsViewLoading;
    }

    private static void OnDetailsViewLoading(object? sender, DetailsViewLoadingAndUnloadingEventArgs e)
    {
        var details = e.DetailsViewDataGrid;
        if (details == null) return;

        details.BorderThickness = new Thickness(1, 0, 0, 0);
        details.SetResourceReference(Control.BorderBrushProperty, "LineStrongBrush");

        // Without this guard, each load would wrap the previous derived style in another layer.
        if (StyledDetailsGrids.TryGetValue(details, out _)) return;
        StyledDetailsGrids.Add(details, new object());

        // If there is neither an own header style nor a GridHeaderStyle resource, only the border
        // change takes effect.
        var baseStyle = details.HeaderStyle ?? details.TryFindResource("GridHeaderStyle") as Style;
        if (baseStyle == null) return;

        var headerStyle = new Style(typeof(GridHeaderCellControl), baseStyle);
        headerStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 1, 1, 1)));
        details.HeaderStyle = headerStyle;
    }
}
