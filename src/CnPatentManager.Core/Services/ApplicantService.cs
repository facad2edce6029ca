/*
 * Manages applicant rows for each patent, where 变更次序 groups the applicants of one change and 申请人序号
 * orders applicants inside a group. Readers sort the highest 变更次序 first, so the newest group comes
 * before older ones. The payer flag is limited to one per patent and group, checked in code before
 * saving and also enforced by a database unique index whose error is mapped to the same conflict
 * result. Deletes that keep order renumber 申请人序号 to 1..n and close gaps in 变更次序 so later queries
 * can rely on contiguous numbers. All methods share the one injected context and its tracked
 * entities.
 */
using Microsoft.EntityFrameworkCore;
using CnPatentManager.Models;
using CnPatentManager.Data;

namespace CnPatentManager.Services;

/// <summary>
/// 申请人服务接口
/// </summary>
public interface IApplicantService
{
    Task<List<CnPatentApplicant>> GetAllApplicantsAsync();
    Task<ApplicantOperationResult> SetPayerAsync(int applicantId, bool isPayer);
    Task<bool> DeleteApplicantAsync(int id);
    Task<bool> DeleteApplicantMaintainOrderAsync(int applicantId);
}

/// <summary>
/// 申请人服务实现
/// </summary>
public class ApplicantService : IApplicantService
{
    private readonly PatentDbContext _context;

    public ApplicantService(PatentDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Sorted by application number, newest change group first, then position, with each
    /// applicant's 专利 loaded.
    /// </summary>
    public async Task<List<CnPatentApplicant>> GetAllApplicantsAsync()
    {
        return await _context.申请人
            .Include(a => a.专利)
            .OrderBy(a => a.申请号)
            .ThenByDescending(a => a.变更次序)
            .ThenBy(a => a.申请人序号)
            .ToListAsync();
    }

    public async Task<List<CnPatentApplicant>> GetApplicantsByPatentAsync(string applicationNumber)
    {
        return await _context.申请人
            .Where(a => a.申请号 == applicationNumber)
            .OrderByDescending(a => a.变更次序)
            .ThenBy(a => a.申请人序号)
            .ToListAsync();
    }

    /// <summary>
    /// Only the highest 变更次序 decides the pick; within that group no ordering by 申请人序号 is applied,
    /// so which applicant is returned is not fixed.
    /// </summary>
    public async Task<CnPatentApplicant?> GetLatestApplicantAsync(string applicationNumber)
    {
        // 获取最新变更次序的申请人
        return await _context.申请人
            .Where(a => a.申请号 == applicationNumber)
            .OrderByDescending(a => a.变更次序)
            .FirstOrDefaultAsync();
    }

    public async Task<bool> AddApplicantAsync(CnPatentApplicant applicant)
    {
        try
        {
            _context.申请人.Add(applicant);
            await _context.SaveChangesAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> UpdateApplicantAsync(CnPatentApplicant applicant)
    {
        try
        {
            _context.申请人.Update(applicant);
            await _context.SaveChangesAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<ApplicantOperationResult> SetPayerAsync(int applicantId, bool isPayer)
    {
        try
        {
            // FindAsync looks up by primary key Id and returns an already tracked entity without a
            // query if one exists.
            var applicant = await _context.申请人.FindAsync(applicantId);
            if (applicant == null)
            {
                return ApplicantOperationResult.Fail("找不到指定的申请人记录", isPayerConflict: false);
            }

            // 如果是设置为缴费人，先检查是否已存在其他缴费人
            if (isPayer)
            {
                // Looks for a different payer in the same patent and change group; excluding the
                // applicant's own Id lets a repeated set-to-true on the current payer pass.
                // Example: A (序号 1, payer) and B (序号 2) share a group; setting B returns a
                // conflict naming A, while clearing A first and then setting B succeeds. Clearing
                // the flag skips this check entirely.
                var existingPayer = await _context.申请人
                    .Where(a => a.申请号 == applicant.申请号 && 
                               a.变更次序 == applicant.变更次序 && 
                               a.是否为缴费人 && 
                               a.Id != applicantId)
                    .FirstOrDefaultAsync();

                if (existingPayer != null)
                {
                    return ApplicantOperationResult.Fail(
                        $"每个专利只能有一个缴费人\n\n当前缴费人为：{existingPayer.申请人}（序号 {existingPayer.申请人序号}）\n\n如需更换缴费人，请先取消原缴费人的标记",
                        isPayerConflict: true);
                }
            }

            // If the save still hits the unique index UQ_申请号缴费人, for example after another payer
            // was set between the check and the save, the exception filter returns the same
            // conflict result.
            applicant.是否为缴费人 = isPayer;
            await _context.SaveChangesAsync();
            return ApplicantOperationResult.Ok();
        }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("UQ_申请号缴费人") == true)
        {
            // 捕获数据库唯一索引冲突
            return ApplicantOperationResult.Fail(
                "每个专利只能有一个缴费人\n\n请先取消原缴费人的标记后再设置新的缴费人",
                isPayerConflict: true);
        }
        catch (Exception ex)
        {
            // Any other error is returned as a failure carrying the exception message, with
            // isPayerConflict false.
            return ApplicantOperationResult.Fail($"操作失败：{ex.Message}", isPayerConflict: false);
        }
    }

    /// <summary>
    /// Prefers the flagged payer of the given group; if none is flagged it falls back to the
    /// applicant with 申请人序号 1, and returns null if the group has neither.
    /// </summary>
    public async Task<CnPatentApplicant?> GetPayerAsync(string applicationNumber, int changeOrder)
    {
        var payer = await _context.申请人
            .Where(a => a.申请号 == applicationNumber && 
                       a.变更次序 == changeOrder && 
                       a.是否为缴费人)
            .FirstOrDefaultAsync();

        if (payer != null)
        {
            return payer;
        }

        // 未标记缴费人时，返回序号为1的申请人
        return await _context.申请人
            .Where(a => a.申请号 == applicationNumber && 
                       a.变更次序 == changeOrder && 
                       a.申请人序号 == 1)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Plain delete with no renumbering, so removing 序号 2 from 1, 2, 3 leaves 1, 3;
    /// DeleteApplicantMaintainOrderAsync closes such gaps.
    /// </summary>
    public async Task<bool> DeleteApplicantAsync(int id)
    {
        try
        {
            var applicant = await _context.申请人.FindAsync(id);
            if (applicant == null)
                return false;
                
            _context.申请人.Remove(applicant);
            await _context.SaveChangesAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes and renumbers in two separate saves; if the second save fails, the row is already
    /// gone but the method still returns false.
    /// </summary>
    public async Task<bool> DeleteApplicantMaintainOrderAsync(int applicantId)
    {
        try
        {
            // 查找要删除的记录
            var applicant = await _context.申请人.FindAsync(applicantId);
            if (applicant == null)
                return false;

            string applicationNumber = applicant.申请号;
            int order = applicant.变更次序;

            // 删除记录
            _context.申请人.Remove(applicant);
            await _context.SaveChangesAsync();

            // 重编申请人序号
            var remainingApplicants = await _context.申请人
                .Where(a => a.申请号 == applicationNumber && a.变更次序 == order)
                .OrderBy(a => a.申请人序号)
                .ToListAsync();

            // Renumbers the remaining applicants by their old order, e.g. 1, 3, 4 becomes 1, 2, 3.
            for (int i = 0; i < remainingApplicants.Count; i++)
            {
                remainingApplicants[i].申请人序号 = i + 1;
            }

            // 如果这一次序已经没有申请人了，重编变更次序
            if (remainingApplicants.Count == 0)
            {
                // The group is now empty, so every later group moves down by one: with groups 1,
                // 2, 3 and group 2 emptied, old group 3 becomes 2.
                var subsequentApplicants = await _context.申请人
                    .Where(a => a.申请号 == applicationNumber && a.变更次序 > order)
                    .ToListAsync();

                foreach (var subsequentApplicant in subsequentApplicants)
                {
                    subsequentApplicant.变更次序 -= 1;
                }
            }

            // One save writes both the new 申请人序号 values and any shifted 变更次序 values.
            await _context.SaveChangesAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes a whole change group, then shifts later groups down by one, e.g. deleting group 2 of
    /// 1, 2, 3 turns 3 into 2; these are two separate saves.
    /// </summary>
    public async Task<bool> DeleteApplicantOrderAsync(string applicationNumber, int order)
    {
        try
        {
            // 查找指定次序的所有申请人
            var applicants = await _context.申请人
                .Where(a => a.申请号 == applicationNumber && a.变更次序 == order)
                .ToListAsync();

            // An unknown patent or group returns false with nothing changed.
            if (applicants.Count == 0)
                return false;

            // 删除所有该次序的申请人记录
            _context.申请人.RemoveRange(applicants);
            await _context.SaveChangesAsync();

            // 查找所有后续次序的申请人（变更次序 > 被删除的次序）
            var subsequentApplicants = await _context.申请人
                .Where(a => a.申请号 == applicationNumber && a.变更次序 > order)
                .ToListAsync();

            // 将所有后续次序的申请人次序减1
            foreach (var applicant in subsequentApplicants)
            {
                applicant.变更次序 -= 1;
            }

            await _context.SaveChangesAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
