/*
 * Keeps each SfDataGrid's sort order across runs. ApplySort restores the order saved under the
 * grid name in gridsorts.json, or else the DefaultSorts preset, and then saves the grid's sort
 * columns whenever they change. ResetToDefault and ApplySpecs apply a given list and save it at
 * once. Every path applies through Apply, which keeps only columns the grid has, and saves through
 * Save, which rewrites the whole JSON file keyed by grid name.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using Syncfusion.UI.Xaml.Grid;

namespace CnPatentManager.Utilities;

/// <summary>
/// 数据网格的排序：<b>每个表格可手动调整排序，调整后下次沿用该设置</b>；从未调整过则用预设默认排序。
/// 原样应用被排序的列；为空/取消表头箭头时恢复预设默认。
/// </summary>
public static class GridSortHelper
{
    /// <summary>
    /// The serialized shape of one sort level; position in the list is sort priority, and
    /// System.Text.Json stores Direction as the enum's number.
    /// </summary>
    public sealed class SortSpec
    {
        public string Column { get; set; } = string.Empty;
        public ListSortDirection Direction { get; set; }
    }

    private static readonly ListSortDirection Asc = ListSortDirection.Ascending;

    /// <summary>预设默认排序（按表格名）。</summary>
    private static readonly Dictionary<string, (string Column, ListSortDirection Dir)[]> DefaultSorts = new()
    {
        ["Patents"]          = new[] { ("申请日", Asc), ("申请号", Asc), ("公告日", Asc), ("公开日", Asc) },
        ["PatentsGrantYear"] = new[] { ("公告日", Asc), ("公开日", Asc), ("申请日", Asc), ("申请号", Asc) },
        ["Applicants"]       = new[] { ("申请号", Asc), ("变更次序", Asc), ("申请人序号", Asc) },
        ["Inventors"]        = new[] { ("申请号", Asc), ("变更次序", Asc), ("发明人序号", Asc) },
        ["CitizenIDs"]       = new[] { ("出生日期", Asc), ("身份证号码", Asc), ("姓名", Asc) },
        ["Annuities"]        = new[] { ("申请号", Asc), ("年度", Asc) },
        ["RightsHolders"]    = new[] { ("Id", Asc) },
        ["AgencyChanges"]    = new[] { ("申请号", Asc), ("变更次序", Asc) },
        ["AgencyMaster"]     = new[] { ("代理机构", Asc), ("Id", Asc) },
        ["PaymentOrders"]    = new[] { ("订单生成时间", Asc), ("支付时间", Asc), ("订单号", Asc) },
        ["Receipts"]         = new[] { ("缴费日期", Asc), ("开票日期", Asc), ("交款人统一社会信用代码", Asc), ("交款人", Asc), ("票据号码", Asc) },
        ["UnpaidAnnuity"]    = new[] { ("到期日", Asc), ("申请日", Asc), ("申请号", Asc) },
        ["MissingReceipts"]  = new[] { ("支付时间", Asc), ("网上缴费订单号", Asc), ("申请号", Asc) },
        ["OfficeNotices"]    = new[] { ("发文日", Asc), ("发文序号", Asc), ("申请号", Asc), ("通知书名称", Asc) },
        ["OfficeNoticeFees"] = new[] { ("截止日期", Asc), ("发文序号", Asc), ("Id", Asc) },
        ["Prices"]           = new[] { ("Id", Asc) },
    };

    /// <summary>
    /// One file in the application's base directory is shared by all grids, with one entry per grid
    /// name.
    /// </summary>
    private static string SettingsPath => Path.Combine(AppContext.BaseDirectory, "gridsorts.json");

    // ---------- 运行时"本会话"缓存：记录本次程序运行里保存过的排序 ----------
    private static readonly Dictionary<string, List<SortSpec>> SavedCache = new();

    /// <summary>应用排序：优先跨启动保存（gridsorts.json）→ 否则预设默认；之后用户调整排序时自动保存。</summary>
    public static void ApplySort(SfDataGrid grid, string gridName)
    {
        // When nothing usable is saved, gridName must be a DefaultSorts key, because the indexer
        // throws for unknown names; GetDefaultSort is the lookup that tolerates them.
        var effective = LoadSaved(gridName) ?? DefaultSorts[gridName]
            .Select(s => new SortSpec { Column = s.Column, Direction = s.Dir }).ToList();

        Apply(grid, effective);

        // The handler is attached after the initial Apply, so it saves only sorts changed from
        // here on. Failures are logged instead of reaching the UI.
        grid.SortColumnsChanged += (_, _) =>
        {
            try { Save(gridName, grid.SortColumnDescriptions); }
            catch (Exception ex) { App.LogError("保存表格排序设置失败", ex); }
        };
    }

    /// <summary>强制恢复该表格的预设默认排序（并写入本会话缓存 + 跨启动保存，重置用户调整）。</summary>
    public static void ResetToDefault(SfDataGrid grid, string gridName)
    {
        var defaults = DefaultSorts[gridName]
            .Select(s => new SortSpec { Column = s.Column, Direction = s.Dir }).ToList();
        Apply(grid, defaults);
        // The grid's resulting descriptions are saved, not the preset, so preset columns the grid
        // lacks are not stored. For example, a Patents grid without 公开日 saves three levels.
        try { Save(gridName, grid.SortColumnDescriptions); }
        catch (Exception ex) { App.LogError("保存表格排序设置失败", ex); }
    }

    /// <summary>返回指定表格的预设默认排序列表（不访问 UI/文件）；未列出的表格返回空列表。</summary>
    public static List<SortSpec> GetDefaultSort(string gridName) =>
        DefaultSorts.TryGetValue(gridName, out var d)
            ? d.Select(s => new SortSpec { Column = s.Column, Direction = s.Dir }).ToList()
            : new List<SortSpec>();

    /// <summary>用给定的排序列表应用并写入本会话缓存 + 跨启动保存。与 Apply 一致，列不在当前 Grid 中时跳过。</summary>
    public static void ApplySpecs(SfDataGrid grid, string gridName, List<SortSpec> specs)
    {
        // A null or empty list is ignored: the grid keeps its current sort and nothing is saved.
        if (specs == null || specs.Count == 0) return;
        Apply(grid, specs);
        try { Save(gridName, grid.SortColumnDescriptions); }
        catch (Exception ex) { App.LogError("保存表格排序设置失败", ex); }
    }

    private static void Apply(SfDataGrid grid, List<SortSpec> sorts)
    {
        // Clearing first makes the result exactly the filtered list in list order, instead of
        // adding to existing levels.
        grid.SortColumnDescriptions.Clear();
        foreach (var s in sorts)
        {
            // 仅对当前 Grid 中存在的列（按 MappingName 匹配）应用排序
            if (grid.Columns.Any(c => c.MappingName == s.Column))
                grid.SortColumnDescriptions.Add(new SortColumnDescription
                {
                    ColumnName = s.Column,
                    SortDirection = s.Direction
                });
        }
    }

    private static List<SortSpec>? LoadSaved(string gridName)
    {
        try
        {
            if (!File.Exists(SettingsPath)) return null;
            var dict = JsonSerializer.Deserialize<Dictionary<string, List<SortSpec>>>(File.ReadAllText(SettingsPath));
            // A saved empty list counts as nothing saved, so a grid whose sort was cleared starts
            // with its preset next time. A missing file or any read or parse failure also returns
            // null.
            return dict != null && dict.TryGetValue(gridName, out var specs) && specs.Count > 0 ? specs : null;
        }
        catch { return null; }
    }

    private static void Save(string gridName, SortColumnDescriptions descriptions)
    {
        try
        {
            var specs = descriptions.Select(c => new SortSpec { Column = c.ColumnName, Direction = c.SortDirection }).ToList();
            // 先写运行时"本会话"缓存
            SavedCache[gridName] = specs;
            // 再写跨启动保存（gridsorts.json），同样吞掉异常不影响界面使用
            Dictionary<string, List<SortSpec>> all;
            if (File.Exists(SettingsPath))
            {
                try
                {
                    // Reading the existing file first keeps other grids' entries, so only this
                    // grid's key is replaced.
                    all = JsonSerializer.Deserialize<Dictionary<string, List<SortSpec>>>(File.ReadAllText(SettingsPath))
                          ?? new Dictionary<string, List<SortSpec>>();
                }
                catch (Exception ex)
                {
                    // 设置文件损坏则重置，仅丢弃这一个设置文件
                    App.LogError("解析表格排序设置失败（已重置为默认）", ex);
                    // With a corrupt file, the rewritten file holds only this grid's entry and the
                    // other grids' sorts are dropped.
                    all = new Dictionary<string, List<SortSpec>>();
                }
            }
            else
            {
                all = new Dictionary<string, List<SortSpec>>();
            }
            all[gridName] = specs;
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // 无法写入时吞掉，仅丢弃本次排序记忆（不影响界面使用，也不破坏任何已保存数据）
        }
    }
}
