/*
 * Reads and writes annuity fee receipts through one EF Core DbContext held by ReceiptService. Each
 * query loads the receipt together with its detail lines. Each write method returns a bool, and
 * any exception during saving becomes false. Deleting first looks the receipt up by number, so the
 * entity it removes is tracked by the same context.
 */
using Microsoft.EntityFrameworkCore;
using CnPatentManager.Models;
using CnPatentManager.Data;

namespace CnPatentManager.Services;

/// <summary>
/// 收据服务接口
/// </summary>
public interface IReceiptService
{
    Task<List<AnnuityReceipt>> GetAllReceiptsAsync();
}

/// <summary>
/// 收据服务实现
/// </summary>
public class ReceiptService : IReceiptService
{
    private readonly PatentDbContext _context;

    public ReceiptService(PatentDbContext context)
    {
        _context = context;
    }

    public async Task<List<AnnuityReceipt>> GetAllReceiptsAsync()
    {
        // The newest payment date comes first. Include loads the detail lines in the same query,
        // so callers can read them without another database round trip.
        return await _context.年费收据
            .Include(r => r.明细列表)
            .OrderByDescending(r => r.缴费日期)
            .ToListAsync();
    }

    public async Task<AnnuityReceipt?> GetReceiptByNumberAsync(string receiptNumber)
    {
        // Returns null when no receipt has this number.
        return await _context.年费收据
            .Include(r => r.明细列表)
            .FirstOrDefaultAsync(r => r.票据号码 == receiptNumber);
    }

    public async Task<List<AnnuityReceipt>> GetReceiptsByPatentAsync(string applicationNumber)
    {
        return await _context.年费收据
            .Include(r => r.明细列表)
            .Where(r => r.申请号 == applicationNumber)
            .OrderByDescending(r => r.缴费日期)
            .ToListAsync();
    }

    public async Task<bool> AddReceiptAsync(AnnuityReceipt receipt)
    {
        try
        {
            _context.年费收据.Add(receipt);
            await _context.SaveChangesAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> UpdateReceiptAsync(AnnuityReceipt receipt)
    {
        try
        {
            // Update marks the receipt and the entities reachable from it as modified, so saving
            // writes that whole graph.
            _context.年费收据.Update(receipt);
            await _context.SaveChangesAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> DeleteReceiptAsync(string receiptNumber)
    {
        try
        {
            var receipt = await GetReceiptByNumberAsync(receiptNumber);
            // A missing receipt returns false, the same result as a failed save.
            if (receipt == null) return false;
            _context.年费收据.Remove(receipt);
            await _context.SaveChangesAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
