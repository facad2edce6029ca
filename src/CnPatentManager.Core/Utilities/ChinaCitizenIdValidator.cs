/*
 * Validates an 18-character citizen ID and returns a Result rather than throwing. Validate checks
 * length, then digits, then the province code, the birth date and finally the check character. It
 * returns at the first failure with Reason set. Birth date and gender are filled in once the date
 * passes, so a check-character mismatch still reports them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CnPatentManager.Utilities;

public static class ChinaCitizenIdValidator
{
    /// <summary>
    /// Only the first two characters are looked up here. Any other value fails before the birth
    /// date is read.
    /// </summary>
    private static readonly HashSet<string> ValidProvinceCodes = new()
    {
        "11", "12", "13", "14", "15",
        "21", "22", "23",
        "31", "32", "33", "34", "35", "36", "37",
        "41", "42", "43", "44", "45", "46",
        "50", "51", "52", "53", "54",
        "61", "62", "63", "64", "65",
        "71", "81", "82"
    };

    /// <summary>
    /// Weights[i] multiplies the i-th of the first 17 digits in the checksum loop, so its length
    /// must stay 17.
    /// </summary>
    private static readonly int[] Weights = { 7, 9, 10, 5, 8, 4, 2, 1, 6, 3, 7, 9, 10, 5, 8, 4, 2 };

    /// <summary>
    /// Indexed by the weighted sum modulo 11. For example, a sum of 100 gives 100 % 11 = 1, which
    /// maps to '0'.
    /// </summary>
    private static readonly char[] CheckMap = { '1', '0', 'X', '9', '8', '7', '6', '5', '4', '3', '2' };

    public sealed class Result
    {
        public bool Valid { get; set; }
        public DateTime? 出生日期 { get; set; }
        public string? 性别 { get; set; }
        public string Reason { get; set; } = string.Empty;
    }

    public static Result Validate(string? input)
    {
        var result = new Result();
        // Trimming keeps surrounding spaces out of the length check. A null input becomes empty
        // and stops at the first check.
        var id = input?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(id))
        {
            result.Reason = "身份证号码为空";
            return result;
        }

        if (id.Length != 18)
        {
            result.Reason = $"长度错误：应为18位，实际为 {id.Length} 位";
            return result;
        }

        for (int i = 0; i < 17; i++)
        {
            if (!char.IsDigit(id[i]))
            {
                result.Reason = "格式错误：前17位必须全部为数字";
                return result;
            }
        }

        char last = id[17];
        if (!char.IsDigit(last) && last != 'X' && last != 'x')
        {
            result.Reason = "格式错误：第18位必须为数字或X";
            return result;
        }

        var province = id.Substring(0, 2);
        if (!ValidProvinceCodes.Contains(province))
        {
            result.Reason = "省级行政区划代码无效：" + province;
            return result;
        }

        // Characters 7 to 14 must parse as yyyyMMdd. TryParseExact rejects impossible dates such
        // as month 13 or a 30 February.
        var birthText = id.Substring(6, 8);
        if (!DateTime.TryParseExact(birthText, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var birth))
        {
            result.Reason = "出生日期非法：" + birthText;
            return result;
        }

        if (birth > DateTime.Today)
        {
            result.Reason = "出生日期不能晚于今天：" + birthText;
            return result;
        }

        result.出生日期 = birth;

        // This is the 17th character, already known to be a digit. Odd gives 男 and even gives 女.
        int genderDigit = id[16] - '0';
        result.性别 = genderDigit % 2 == 1 ? "男" : "女";

        int sum = 0;
        for (int i = 0; i < 17; i++)
            sum += (id[i] - '0') * Weights[i];

        char expected = CheckMap[sum % 11];
        // A lowercase x was accepted above and is upper-cased here so it compares equal to 'X'.
        char actual = char.ToUpperInvariant(last);
        if (expected != actual)
        {
            result.Reason = $"校验码不匹配：按前17位计算应为 {expected}，实际为 {actual}；可能是前17位某位错误，也可能是第18位错误";
            return result;
        }

        result.Valid = true;
        result.Reason = "合法";
        return result;
    }
}
