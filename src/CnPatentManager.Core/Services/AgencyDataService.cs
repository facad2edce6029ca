/*
 * Keeps an append-only history of agency-and-agent snapshots in 代理机构变更 for each application
 * number, and fills the agency and agent master tables as names appear. RecordFromExtractionAsync
 * and AppendManualChangeAsync follow the same path. They normalize the names, load the latest row
 * through LoadLatestChangeAsync and stop if SnapshotEquals finds no difference; otherwise they
 * call EnsureMasterAsync and add a row numbered one past the latest. Nothing here calls
 * SaveChangesAsync, so new rows and master entities stay pending in the context until the caller
 * saves. GetCurrentAsync reads the latest row back as a tuple.
 */
using CnPatentManager.Data;
using CnPatentManager.Models;
using Microsoft.EntityFrameworkCore;

namespace CnPatentManager.Services;

/// <summary>
/// 代理机构主数据与专利代理机构变更表(cn_agency_change) 的统一维护服务。
///
/// 代理机构/代理师名称先规范化空白再比对，
/// 同一案件的代理机构/代理师较最近快照有变化时才新增一行。
/// </summary>
public static class AgencyDataService
{
    /// <summary>规范化姓名：去首尾空白，连续空白(含全角空格)合并为一个半角空格。</summary>
    public static string Normalize(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        // 复合姓氏间多空格("欧阳  勇"、"司马  江平")合并为一格，规范库一身份一行。
        return string.Join(" ", name.Trim().Split(new[] { ' ', '\t', '　', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// 从提取结果记录：仅在「代理机构/代理师」较最近快照有变化时新增一行变迁；
    /// 无变化则不动(库内尚无任何行时新增)。同时补全代理机构表 / 代理师表主数据。
    /// </summary>
    public static async Task<bool> RecordFromExtractionAsync(
        PatentDbContext db,
        string 申请号,
        string? 代理机构,
        IReadOnlyCollection<string>? 代理师)
    {
        // A blank application number returns false and adds nothing.
        if (string.IsNullOrWhiteSpace(申请号)) return false;

        string agencyName = Normalize(代理机构);
        // Names are normalized, empties dropped and ordinal duplicates removed, keeping
        // first-occurrence order; that order later becomes 代理师序号.
        var agents = (代理师 ?? new List<string>())
            .Select(Normalize)
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // An extraction that found neither agency nor agents records nothing, so a missed parse
        // never writes an empty snapshot over a real one.
        if (agencyName.Length == 0 && agents.Count == 0) return false;

        // 候选快照：代理机构为空字符串归一为 null(无归属)。
        string? candidateAgency = agencyName.Length > 0 ? agencyName : null;

        // 比对最近一行快照：相同则不新增
        var latest = await LoadLatestChangeAsync(db, 申请号);
        // With no prior row, SnapshotEquals compares against an empty agency and an empty list;
        // the guard above ensures something is non-empty, so the first extraction always adds a
        // row.
        if (SnapshotEquals(latest, candidateAgency, agents))
            return false;

        // Master data is touched only when a new snapshot is about to be added.
        await EnsureMasterAsync(db, candidateAgency, agents);

        // No prior row gives -1 + 1 = 0; a latest 变更次序 of 3 gives 4.
        int 新次序 = (latest?.变更次序 ?? -1) + 1;
        var row = new CnPatentAgencyChange
        {
            申请号 = 申请号,
            变更次序 = 新次序,
            变更日期 = null,
            代理机构 = candidateAgency,
        };
        // 代理师序号 is 1-based in list order, for example ["张三", "李四"] gives 1 and 2.
        for (int i = 0; i < agents.Count; i++)
            row.代理师明细列表.Add(new CnPatentAgencyChangeAgent
            {
                申请号 = 申请号,
                变更次序 = 新次序,
                代理师序号 = i + 1,
                代理师 = agents[i],
            });
        // The row is only added to the context; true tells the caller there is a pending change to
        // save.
        db.代理机构变更.Add(row);
        return true;
    }

    /// <summary>
    /// 手工录入变更(可带变更日期)：较最近快照有变化时新增一行。
    /// </summary>
    public static async Task<bool> AppendManualChangeAsync(
        PatentDbContext db,
        string 申请号,
        string? 代理机构,
        IReadOnlyCollection<string>? 代理师,
        DateTime? 变更日期 = null)
    {
        // Unlike the extraction path, there is no blank-number or all-empty guard here.
        string agencyName = Normalize(代理机构);
        var agents = (代理师 ?? new List<string>())
            .Select(Normalize)
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        string? candidateAgency = agencyName.Length > 0 ? agencyName : null;

        var latest = await LoadLatestChangeAsync(db, 申请号);
        // With no prior row and empty input this returns false. With a prior row and empty input
        // it adds a row with a null agency and no agents, recording that representation ended.
        if (SnapshotEquals(latest, candidateAgency, agents))
            return false;

        await EnsureMasterAsync(db, candidateAgency, agents);

        // Same numbering as extraction: one past the latest 变更次序, or 0 for the first row.
        int 新次序 = (latest?.变更次序 ?? -1) + 1;
        var row = new CnPatentAgencyChange
        {
            申请号 = 申请号,
            变更次序 = 新次序,
            变更日期 = 变更日期,
            代理机构 = candidateAgency,
        };
        for (int i = 0; i < agents.Count; i++)
            row.代理师明细列表.Add(new CnPatentAgencyChangeAgent
            {
                申请号 = 申请号,
                变更次序 = 新次序,
                代理师序号 = i + 1,
                代理师 = agents[i],
            });
        db.代理机构变更.Add(row);
        return true;
    }

    /// <summary>取指定申请号的最近一行（按变更次序倒序）。</summary>
    public static Task<CnPatentAgencyChange?> LoadLatestChangeAsync(PatentDbContext db, string 申请号)
        => db.代理机构变更
            .Include(c => c.代理师明细列表)
            .Where(c => c.申请号 == 申请号)
            .OrderByDescending(c => c.变更次序)
            .FirstOrDefaultAsync();

    /// <summary>
    /// 返回案件当前快照(最近一行,若有)。
    /// 供"显示每个案件当前代理机构与代理师"查询。
    /// </summary>
    public static async Task<(string? 代理机构, List<string> 代理师)?> GetCurrentAsync(
        PatentDbContext db, string 申请号)
    {
        var latest = await LoadLatestChangeAsync(db, 申请号);
        // A null result means no history exists, which is distinct from a row whose agency is null
        // and whose agent list is empty.
        if (latest == null) return null;
        // Sorting by 代理师序号 restores the order in which the agents were recorded.
        var agents = latest.代理师明细列表
            .OrderBy(a => a.代理师序号)
            .Select(a => a.代理师)
            .ToList();
        return (latest.代理机构, agents);
    }

    // 规范化比对：机构相同且代理师集合(排序后)相同则视为无变化
    private static bool SnapshotEquals(
        CnPatentAgencyChange? latest,
        string? candidateAgency,
        List<string> candidateAgents)
    {
        // Stored values are normalized again, so a null agency and an empty one both become "" and
        // compare equal.
        string latestAgency = Normalize(latest?.代理机构);
        string cand = Normalize(candidateAgency);
        if (latestAgency != cand) return false;

        // The comparison ignores order, so ["张三", "李四"] equals ["李四", "张三"] and a reordering alone
        // adds no row.
        var latestAgents = (latest?.代理师明细列表 ?? new List<CnPatentAgencyChangeAgent>())
            .Select(a => Normalize(a.代理师))
            .Where(n => n.Length > 0)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        var candAgents = candidateAgents
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        return latestAgents.SequenceEqual(candAgents, StringComparer.Ordinal);
    }

    /// <summary>
    /// 补全主数据：
    /// - 代理机构表：按名称查找，缺则新建
    /// - 代理师表：挂在代理机构下；缺则新增，已有则标记为在职、签名代理师
    /// 不新增 cn_agency_change,只补全主数据
    /// </summary>
    private static async Task EnsureMasterAsync(
        PatentDbContext db, string? agencyName, List<string> agents)
    {
        // With no agency name, agency stays null and the loop below skips every agent, so agents
        // get master rows only under an agency.
        CnAgency? agency = null;
        if (!string.IsNullOrEmpty(agencyName))
        {
            // 先查已追踪的本地实体，再查库
            agency = db.代理机构主数据.Local.FirstOrDefault(a => a.代理机构 == agencyName)
                     ?? await db.代理机构主数据.FirstOrDefaultAsync(a => a.代理机构 == agencyName);
            if (agency == null)
            {
                // A new agency keeps Id 0 until the caller saves.
                agency = new CnAgency
                {
                    代理机构 = agencyName,
                    创建时间 = DateTime.Now,
                };
                db.代理机构主数据.Add(agency);
            }
        }

        foreach (var name in agents)
        {
            if (agency == null) continue;
            // The agency's loaded or attached agent collection is searched first.
            var existing = agency.代理师列表.FirstOrDefault(a => a.姓名 == name);
            // The database lookup runs only for an agency that already has a key; a new agency
            // cannot have stored agents.
            if (existing == null && agency.Id != 0)
            {
                existing = await db.代理师主数据
                    .FirstOrDefaultAsync(a => a.代理机构Id == agency.Id && a.姓名 == name);
                if (existing != null)
                    agency.代理师列表.Add(existing);
            }
            if (existing == null)
            {
                // A new agent is recorded as in service and as a signing agent, not as a drafting
                // agent.
                agency.代理师列表.Add(new CnAgencyAgent
                {
                    代理机构Id = agency.Id,
                    姓名 = name,
                    是否在职 = true,
                    是否为撰写代理师 = false,
                    是否为签名代理师 = true,
                    创建时间 = DateTime.Now,
                });
            }
            else
            {
                // An existing agent is set back to in service and signing, even if those flags
                // were previously off.
                existing.是否为签名代理师 = true;
                existing.是否在职 = true;
            }
        }
    }
}
