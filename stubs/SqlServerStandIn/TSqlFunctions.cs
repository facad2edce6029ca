using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace CnPatentManager.Stubs;

/// <summary>
/// T-SQL functions the model's SQL uses, registered on a SQLite connection:
/// GETDATE(), LEN(x) and SQLite's like() (which the LIKE operator calls) with T-SQL semantics.
/// </summary>
public static class TSqlFunctions
{
    private static readonly ConcurrentDictionary<(string Pattern, char? Escape), Regex> RegexCache = new();

    /// <summary>Registers GETDATE, LEN and like (2- and 3-argument forms) on the connection.</summary>
    public static void Register(SqliteConnection connection)
    {
        // GETDATE(): local time, in the text format EF Core's SQLite provider writes DateTime in.
        connection.CreateFunction("GETDATE",
            () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
            isDeterministic: false);

        connection.CreateFunction<string?, int?>("LEN", Len, isDeterministic: true);

        // SQLite evaluates "X LIKE Y" as like(Y, X) and "X LIKE Y ESCAPE Z" as like(Y, X, Z).
        connection.CreateFunction<string?, string?, bool?>("like",
            (pattern, input) => Like(input, pattern, null), isDeterministic: true);
        connection.CreateFunction<string?, string?, string?, bool?>("like",
            (pattern, input, escape) => Like(input, pattern, escape), isDeterministic: true);
    }

    /// <summary>T-SQL LEN: number of characters, trailing spaces not counted; NULL for NULL.</summary>
    public static int? Len(string? value) => value?.TrimEnd(' ').Length;

    /// <summary>
    /// T-SQL LIKE: % (any run), _ (one character), [abc], [a-z], [^...] classes, optional escape
    /// character; case-insensitive (as under the default *_CI_* collations). NULL if any argument is NULL.
    /// </summary>
    public static bool? Like(string? input, string? pattern, string? escape)
    {
        if (input is null || pattern is null)
        {
            return null;
        }
        char? esc = null;
        if (escape is not null)
        {
            if (escape.Length != 1)
            {
                throw new ArgumentException("The ESCAPE argument of LIKE must be a single character.", nameof(escape));
            }
            esc = escape[0];
        }
        return RegexCache.GetOrAdd((pattern, esc), key => ToRegex(key.Pattern, key.Escape)).IsMatch(input);
    }

    internal static Regex ToRegex(string pattern, char? escape)
    {
        var sb = new StringBuilder("^");
        for (int i = 0; i < pattern.Length; i++)
        {
            char c = pattern[i];
            if (escape is char e && c == e && i + 1 < pattern.Length)
            {
                sb.Append(Regex.Escape(pattern[++i].ToString()));
                continue;
            }
            switch (c)
            {
                case '%':
                    sb.Append(".*");
                    break;
                case '_':
                    sb.Append('.');
                    break;
                case '[':
                    int close = FindClassEnd(pattern, i + 1, escape);
                    if (close < 0)
                    {
                        sb.Append(@"\["); // unmatched '[' is taken literally
                    }
                    else
                    {
                        sb.Append(ClassToRegex(pattern, i + 1, close, escape));
                        i = close;
                    }
                    break;
                default:
                    sb.Append(Regex.Escape(c.ToString()));
                    break;
            }
        }
        sb.Append(@"\z");
        return new Regex(sb.ToString(),
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
    }

    private static int FindClassEnd(string pattern, int start, char? escape)
    {
        for (int i = start; i < pattern.Length; i++)
        {
            if (escape is char e && pattern[i] == e && i + 1 < pattern.Length)
            {
                i++;
                continue;
            }
            if (pattern[i] == ']')
            {
                return i;
            }
        }
        return -1;
    }

    // Content of a bracket class is pattern[start..end).
    private static string ClassToRegex(string pattern, int start, int end, char? escape)
    {
        bool negate = end - start > 1 && pattern[start] == '^';
        if (negate)
        {
            start++;
        }

        var chars = new List<char>();
        for (int i = start; i < end; i++)
        {
            if (escape is char e && pattern[i] == e && i + 1 < end)
            {
                i++;
            }
            chars.Add(pattern[i]);
        }

        var body = new StringBuilder();
        for (int i = 0; i < chars.Count; i++)
        {
            if (i + 2 < chars.Count && chars[i + 1] == '-')
            {
                char from = chars[i], to = chars[i + 2];
                if (from <= to)
                {
                    body.Append(ClassChar(from)).Append('-').Append(ClassChar(to));
                }
                i += 2; // a reversed range matches nothing
            }
            else
            {
                body.Append(ClassChar(chars[i]));
            }
        }

        if (body.Length == 0)
        {
            return negate ? "." : "(?!)";
        }
        return (negate ? "[^" : "[") + body + "]";
    }

    private static string ClassChar(char c) =>
        c is '\\' or ']' or '[' or '^' or '-' ? "\\" + c : c.ToString();
}
