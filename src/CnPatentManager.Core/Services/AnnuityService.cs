/*
 * Gives read and write access to annuity prices, the due, paid and unpaid annuity views, and the
 * per-year annuity plans, all through the one injected PatentDbContext. Read methods sort in the
 * database and return whole lists. Write methods save at once and turn any exception into false,
 * so callers see success or failure but no reason. The interface exposes only four of the public
 * methods; the rest are reachable only through the concrete class.
 */
using Microsoft.EntityFrameworkCore;
using CnPatentManager.Models;
using CnPatentManager.Data;

namespace CnPatentManager.Services;

/// <summary>
/// 年费服务接口
/// </summary>
public interface IAnnuityService
{
    Task<List<VwUnpaidAnnuity>> GetUnpaidAnnuityAsync();
    Task<List<AnnuityYearPlan>> GetAllAnnuityYearPlansAsync();
    Task<List<AnnuityYearPlan>> GetAnnuityYearPlansByPatentAsync(string applicationNumber);
    Task<bool> AddAnnuityYearPlansAsync(IEnumerable<AnnuityYearPlan> plans);
}

/// <summary>
/// 年费服务实现
/// </summary>
public class AnnuityService : IAnnuityService
{
    private readonly PatentDbContext _context;

    public AnnuityService(PatentDbContext context)
    {
        _context = context;
    }

    public async Task<List<CnPatentAnnuityPrice>> GetAllPricesAsync()
    {
        return await _context.年费价格
            .OrderBy(p => p.专利类型)
            .ThenBy(p => p.年度)
            .ToListAsync();
    }

    /// <summary>
    /// Returns null when no row matches both year and type; if several match, the first row the
    /// database returns is used, since no ordering is applied.
    /// </summary>
    public async Task<decimal?> GetPriceAsync(int year, string patentType)
    {
        var price = await _context.年费价格
            .FirstOrDefaultAsync(p => p.年度 == year && p.专利类型 == patentType);
        return price?.价格;
    }

    /// <summary>
    /// Update marks every column of the price as modified, so all fields are written, not only the
    /// changed ones; any failure, including a constraint error, is reported as false.
    /// </summary>
    public async Task<bool> UpdatePriceAsync(CnPatentAnnuityPrice price)
    {
        try
        {
            _context.年费价格.Update(price);
            await _context.SaveChangesAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<List<VwAllAnnuityDue>> GetAllAnnuityDueAsync()
    {
        return await _context.所有应缴年费视图
            .OrderBy(v => v.到期日)
            .ThenBy(v => v.申请号)
            .ToListAsync();
    }

    /// <summary>
    /// Rows come out by payment date, then patent, then year, so one payment covering several years
    /// stays grouped in year order.
    /// </summary>
    public async Task<List<VwPaidAnnuityYears>> GetPaidAnnuityYearsAsync()
    {
        return await _context.已缴费年度视图
            .OrderBy(v => v.缴费日期)
            .ThenBy(v => v.申请号)
            .ThenBy(v => v.年度)
            .ToListAsync();
    }

    public async Task<List<VwUnpaidAnnuity>> GetUnpaidAnnuityAsync()
    {
        return await _context.应缴年费视图
            .OrderBy(v => v.到期日)
            .ThenBy(v => v.申请号)
            .ToListAsync();
    }

    /// <summary>
    /// Include loads each plan's 专利 navigation here; the per-patent query below does not, so 专利
    /// there is filled only if already tracked.
    /// </summary>
    public async Task<List<AnnuityYearPlan>> GetAllAnnuityYearPlansAsync()
    {
        return await _context.年度计划
            .Include(v => v.专利)
            .OrderBy(v => v.申请号)
            .ThenBy(v => v.年度)
            .ToListAsync();
    }

    public async Task<List<AnnuityYearPlan>> GetAnnuityYearPlansByPatentAsync(string applicationNumber)
    {
        return await _context.年度计划
            .Where(v => v.申请号 == applicationNumber)
            .OrderBy(v => v.年度)
            .ToListAsync();
    }

    public async Task<bool> AddAnnuityYearPlanAsync(AnnuityYearPlan plan)
    {
        try
        {
            _context.年度计划.Add(plan);
            await _context.SaveChangesAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The sequence is enumerated once by ToList; an empty list returns true without touching the
    /// database, and all plans go out in a single SaveChangesAsync, so one bad row fails the whole
    /// call.
    /// </summary>
    public async Task<bool> AddAnnuityYearPlansAsync(IEnumerable<AnnuityYearPlan> plans)
    {
        try
        {
            var planList = plans.ToList();
            if (planList.Count == 0)
            {
                return true;
            }

            _context.年度计划.AddRange(planList);
            await _context.SaveChangesAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// As with prices, Update writes every column; a missing row or any save error yields false.
    /// </summary>
    public async Task<bool> UpdateAnnuityYearPlanAsync(AnnuityYearPlan plan)
    {
        try
        {
            _context.年度计划.Update(plan);
            await _context.SaveChangesAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
