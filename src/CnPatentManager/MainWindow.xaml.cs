/*
 * Hosts the main window and keeps its left navigation tree in step with the view model's current
 * page. Clicks and keyboard selection in the tree call NavigateTo on the view model, and when
 * CurrentTag or CurrentFilter changes, the matching node is selected back in the tree. The tree is
 * rebuilt from the database at startup and on refresh. The rebuilt nodes are new objects, so
 * expansion and selection are first saved as slash-joined title paths and then re-applied to the
 * new nodes. Mouse and keyboard navigation share a timestamp so that one click does not navigate
 * twice.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CnPatentManager.Models;
using CnPatentManager.Services;
using CnPatentManager.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CnPatentManager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Guards SyncNavigationTree so that property changes raised before construction finishes are
    /// ignored.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Title path of the node that was selected before the last rebuild, such as "/A/B", or null
    /// when nothing was selected.
    /// </summary>
    private string? _navSelectedPath;
    /// <summary>
    /// Time of the last mouse-driven navigation; it starts at MinValue so the first keyboard
    /// selection is never suppressed.
    /// </summary>
    private DateTime _lastMouseNav = DateTime.MinValue;
    /// <summary>
    /// Maps each node's title path to its IsExpanded value, as captured before a rebuild.
    /// </summary>
    private readonly Dictionary<string, bool> _navExpanded = new();

    public MainWindow(MainViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = ViewModel;
        InitializeComponent();

        // Selection is pushed back into the tree only for the two properties that identify a page.
        ViewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.CurrentTag) || e.PropertyName == nameof(MainViewModel.CurrentFilter))
            {
                SyncNavigationTree();
            }
        };

        // Set before the first navigation so that the property changes it raises already reach
        // SyncNavigationTree.
        _isInitialized = true;
        ViewModel.NavigateTo("Overview");

        // 构建动态导航树
        _ = LoadNavTreeAsync();
    }

    public MainViewModel ViewModel { get; }

    /// <summary>
    /// Rebuilds the tree in a fresh DI scope so the DbContext lives only for this load. State is
    /// captured from the old tree, then restored onto the new one and synced to the current page. A
    /// failure while building is logged and leaves the old tree in place.
    /// </summary>
    private async Task LoadNavTreeAsync()
    {
        // Must run before NavTree is replaced, because it reads the old nodes and the tree's
        // current selection.
        CaptureNavState();
        try
        {
            using var scope = ((App)Application.Current).Services.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<CnPatentManager.Data.PatentDbContext>();
            var navTree = await NavigationTreeBuilder.BuildAsync(dbContext);
            ViewModel.NavTree = navTree;
            // Restoring runs before syncing, so when both apply, the current page's node overrides
            // the saved selection.
            RestoreNavState();
            SyncNavigationTree();
        }
        catch (Exception ex)
        {
            App.LogError("构建左侧导航树失败", ex);
        }
    }

    private void CaptureNavState()
    {
        _navExpanded.Clear();
        _navSelectedPath = null;
        CaptureNodes(ViewModel.NavTree, "");
        if (NavigationTree.SelectedItem is NavNode selected)
        {
            _navSelectedPath = FindPath(ViewModel.NavTree, selected);
        }
    }

    /// <summary>
    /// Keys are built depth-first from titles: a root "A" with a child "B" gives the keys "/A" and
    /// "/A/B".
    /// </summary>
    private void CaptureNodes(IEnumerable<NavNode> nodes, string prefix)
    {
        foreach (var node in nodes)
        {
            var fullPath = prefix + "/" + node.Title;
            _navExpanded[fullPath] = node.IsExpanded;
            CaptureNodes(node.Children, fullPath);
        }
    }

    /// <summary>
    /// Depth-first search by reference that returns the same path form CaptureNodes writes, or null
    /// if the node is not in the tree.
    /// </summary>
    private static string? FindPath(IEnumerable<NavNode> nodes, NavNode target, string prefix = "")
    {
        foreach (var node in nodes)
        {
            var fullPath = prefix + "/" + node.Title;
            if (ReferenceEquals(node, target)) return fullPath;
            var found = FindPath(node.Children, target, fullPath);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Walks one level per path segment and takes the first sibling whose title matches. Empty
    /// segments are dropped, so "/A/B" and "A/B" resolve alike, and a path with no segments returns
    /// null.
    /// </summary>
    private static NavNode? FindByPath(IEnumerable<NavNode> nodes, string path)
    {
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        NavNode? current = null;
        var level = nodes;
        foreach (var part in parts)
        {
            current = level.FirstOrDefault(n => n.Title == part);
            if (current == null) return null;
            level = current.Children;
        }
        return current;
    }

    /// <summary>
    /// Expansion is copied onto new nodes whose paths existed before; nodes with new paths keep the
    /// state the builder gave them.
    /// </summary>
    private void RestoreNavState()
    {
        foreach (var node in AllNodes(ViewModel.NavTree))
        {
            var path = FindPath(ViewModel.NavTree, node);
            if (path != null && _navExpanded.TryGetValue(path, out var expanded))
            {
                node.IsExpanded = expanded;
            }
        }

        if (string.IsNullOrEmpty(_navSelectedPath)) return;

        var selected = FindByPath(ViewModel.NavTree, _navSelectedPath!);
        if (selected != null)
        {
            SelectNavNode(selected);
            return;
        }

        // Path not found in new tree (e.g. counts changed) — fall back to the longest valid ancestor.
        var parts = _navSelectedPath!.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Tries ancestors from the nearest one upward: for "/A/B/C" it checks "/A/B" and then
        // "/A", and never the empty root path.
        for (var i = parts.Length - 1; i >= 1; i--)
        {
            var ancestorPath = "/" + string.Join("/", parts.Take(i));
            var ancestor = FindByPath(ViewModel.NavTree, ancestorPath);
            if (ancestor != null)
            {
                // Prefer the first child if it exists
                if (ancestor.Children.Count > 0)
                {
                    SelectNavNode(ancestor.Children[0]);
                }
                else
                {
                    SelectNavNode(ancestor);
                }
                return;
            }
        }
    }

    /// <summary>
    /// Lazy pre-order walk in which each node is yielded before its descendants.
    /// </summary>
    private static IEnumerable<NavNode> AllNodes(IEnumerable<NavNode> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in AllNodes(node.Children))
                yield return child;
        }
    }

    private async void RefreshNavTree_Click(object sender, RoutedEventArgs e)
    {
        await LoadNavTreeAsync();
    }

    /// <summary>
    /// 导航切换时同步左侧树选中状态
    /// </summary>
    private void SyncNavigationTree()
    {
        if (!_isInitialized) return;

        var vm = ViewModel;
        // Prefers a node that matches both tag and filter, then falls back to the tag's node with
        // no filter; the search is pre-order, so the first match in tree order wins.
        var target = FindNode(vm.NavTree, n => n.Tag == vm.CurrentTag && n.Filter == vm.CurrentFilter)
                     ?? FindNode(vm.NavTree, n => n.Tag == vm.CurrentTag && n.Filter == null);
        if (target != null)
        {
            SelectNavNode(target);
        }
    }

    private static NavNode? FindNode(IEnumerable<NavNode> nodes, Func<NavNode, bool> predicate)
    {
        foreach (var node in nodes)
        {
            if (predicate(node)) return node;
            var found = FindNode(node.Children, predicate);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Works only on nodes whose containers WPF has already generated; for any other node nothing
    /// is selected.
    /// </summary>
    private void SelectNavNode(NavNode node)
    {
        var treeViewItem = GetTreeViewItem(NavigationTree, node);
        if (treeViewItem == null) return;
        ExpandAncestors(treeViewItem);
        treeViewItem.IsSelected = true;
        treeViewItem.BringIntoView();
    }

    /// <summary>
    /// Checks the direct items first, then recurses into each realized child container; items
    /// inside branches whose containers were never generated are not found.
    /// </summary>
    private static TreeViewItem? GetTreeViewItem(ItemsControl parent, object item)
    {
        var container = parent.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
        if (container != null) return container;
        foreach (var child in parent.Items)
        {
            if (parent.ItemContainerGenerator.ContainerFromItem(child) is TreeViewItem childItem)
            {
                var found = GetTreeViewItem(childItem, item);
                if (found != null) return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Recurses to the top first, so the ancestors expand from the root downward.
    /// </summary>
    private static void ExpandAncestors(TreeViewItem item)
    {
        if (ItemsControl.ItemsControlFromItemContainer(item) is TreeViewItem parent)
        {
            ExpandAncestors(parent);
            parent.IsExpanded = true;
        }
    }

    private void TreeItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // 点击展开/折叠箭头时不做导航，交给 TreeViewItem 自身处理
        if (e.OriginalSource is DependencyObject source && FindAncestor<System.Windows.Controls.Primitives.ToggleButton>(source) != null)
        {
            return;
        }

        // 左键点击项目：设置导航
        if (sender is FrameworkElement element && element.DataContext is NavNode node)
        {
            // Recorded before navigating so that the SelectedItemChanged caused by this click is
            // ignored.
            _lastMouseNav = DateTime.Now;
            ViewModel.NavigateTo(node.Tag, node.Filter);
        }
    }

    private void NavigationTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
    {
        // 键盘方向键导航时 MouseDown 不触发，通过此处兜底
        // 鼠标点击已被 TreeItem_MouseLeftButtonDown 处理，且 400ms 内的 SelectedItemChanged 是其连带效果，应忽略
        if (e.NewValue is NavNode node)
        {
            var elapsed = (DateTime.Now - _lastMouseNav).TotalMilliseconds;
            // Example: a click at time t whose selection change arrives at t+50 ms is skipped,
            // while an arrow-key move a second later navigates.
            if (elapsed < 400) return;
            ViewModel.NavigateTo(node.Tag, node.Filter);
        }
    }

    private void NavigationTree_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // 滚轮转给外层 ScrollViewer：TreeView 不会把未消耗的滚轮向上冒泡，
        // 因此手动转发，保证整页侧栏可滚动
        if (NavScrollViewer != null)
        {
            // Delta is positive when the wheel rolls away from the user; one 120-unit notch moves
            // the offset up by 40, and a negative delta moves it down.
            NavScrollViewer.ScrollToVerticalOffset(NavScrollViewer.VerticalOffset - e.Delta / 3.0);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Starts at the parent, so the element itself is never returned; returns null once the visual
    /// root is passed.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject current) where T : DependencyObject
    {
        var parent = System.Windows.Media.VisualTreeHelper.GetParent(current);
        while (parent != null)
        {
            if (parent is T found)
                return found;
            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        }
        return null;
    }

    private void UserInfo_Click(object sender, MouseButtonEventArgs e)
    {
        ViewModel.NavigateTo("UserInfo");
    }

    private void Prices_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.NavigateTo("Prices");
    }
}
