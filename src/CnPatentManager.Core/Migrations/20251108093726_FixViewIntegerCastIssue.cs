/*
 * Rebuilds two SQL Server views that list patent annuity years coming due for patents whose 案件状态
 * is 专利权维持. vwAllAnnuityDue computes each patent's current annuity year, its fee, any late fee and
 * its due date, all from GETDATE(), so the rows change with the day the view is read. It keeps
 * only years whose anniversary falls between six months ago and one month ahead, and that lie
 * inside the year ranges stored in tblValidAnnuityYear. vwUnpaidAnnuity reads that view, drops
 * years already present in vwPaidAnnuityYears, and keeps only patents whose latest applicant row
 * has 是否监管 = 1.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace CnPatentManager.Migrations
{
    /// <inheritdoc />
    public partial class FixViewIntegerCastIssue : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // vwUnpaidAnnuity is dropped first because it selects from vwAllAnnuityDue. IF EXISTS
            // lets the step run whether or not either view is present.
            migrationBuilder.Sql(@"DROP VIEW IF EXISTS vwUnpaidAnnuity;");
            // Both views are dropped before being created because CREATE VIEW fails when a view
            // with the same name already exists. The create steps below must keep this order, with
            // the base view first.
            migrationBuilder.Sql(@"DROP VIEW IF EXISTS vwAllAnnuityDue;");
            
            // Every repeated CASE yields the same anchor date A, the last filing anniversary on or
            // before one month from now. 年度 is the whole years from filing to A plus one, cast to
            // INT. For example, filed 2015-03-10 and read on 2024-05-20 gives A = 2024-03-10 and
            // 年度 10. 年费 applies 费减 only while 年度 < 首年年费年度 + 10. Once A has passed, 滞纳金 is 5% of
            // the price per month late, counting a part month, subtracting one and flooring at
            // zero. Here that is 2 months plus 1 because day 10 < 20, minus 1, giving 10%.
            migrationBuilder.Sql(@"
                CREATE VIEW vwAllAnnuityDue AS
                SELECT 
                    p.申请号,
                    p.申请日,
                    CAST(DATEDIFF(YEAR, p.申请日,
                        CASE 
                            WHEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日) > DATEADD(MONTH, 1, GETDATE())
                            THEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - 1 - YEAR(p.申请日), p.申请日)
                            ELSE DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日)
                        END
                    ) + 1 AS INT) AS 年度,
                    p.专利类型,
                    CAST(
                        price.价格 * 
                        CASE 
                            WHEN DATEDIFF(YEAR, p.申请日,
                                CASE 
                                    WHEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日) > DATEADD(MONTH, 1, GETDATE())
                                    THEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - 1 - YEAR(p.申请日), p.申请日)
                                    ELSE DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日)
                                END
                            ) + 1 < vay.首年年费年度 + 10 
                            THEN vay.费减 
                            ELSE 1 
                        END
                    AS decimal(10,2)) AS 年费,
                    CAST(
                        CASE 
                            WHEN CASE 
                                    WHEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日) > DATEADD(MONTH, 1, GETDATE())
                                    THEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - 1 - YEAR(p.申请日), p.申请日)
                                    ELSE DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日)
                                END < GETDATE()
                            THEN 
                                GREATEST(0,
                                    (DATEDIFF(MONTH, 
                                        CASE 
                                            WHEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日) > DATEADD(MONTH, 1, GETDATE())
                                            THEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - 1 - YEAR(p.申请日), p.申请日)
                                            ELSE DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日)
                                        END,
                                        GETDATE()
                                    ) + CASE 
                                        WHEN DAY(CASE 
                                                WHEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日) > DATEADD(MONTH, 1, GETDATE())
                                                THEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - 1 - YEAR(p.申请日), p.申请日)
                                                ELSE DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日)
                                            END) < DAY(GETDATE()) 
                                        THEN 1 
                                        ELSE 0 
                                    END - 1) * 0.05 * price.价格
                                )
                            ELSE 0
                        END
                    AS decimal(10,2)) AS 滞纳金,
                    DATEADD(YEAR, 
                        DATEDIFF(YEAR, p.申请日,
                            CASE 
                                WHEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日) > DATEADD(MONTH, 1, GETDATE())
                                THEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - 1 - YEAR(p.申请日), p.申请日)
                                ELSE DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日)
                            END
                        ),
                        p.申请日
                    ) AS 到期日
                FROM tblCnPatentBibliography p
                INNER JOIN tblValidAnnuityYear vay ON p.申请号 = vay.申请号
                INNER JOIN tblCnPatentAnnuityPrice price ON p.专利类型 = price.专利类型
                WHERE 
                    p.申请日 IS NOT NULL
                    AND p.案件状态 = N'专利权维持'
                    AND DATEDIFF(YEAR, p.申请日,
                        CASE 
                            WHEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日) > DATEADD(MONTH, 1, GETDATE())
                            THEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - 1 - YEAR(p.申请日), p.申请日)
                            ELSE DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日)
                        END
                    ) + 1 > vay.首年年费年度
                    AND DATEDIFF(YEAR, p.申请日,
                        CASE 
                            WHEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日) > DATEADD(MONTH, 1, GETDATE())
                            THEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - 1 - YEAR(p.申请日), p.申请日)
                            ELSE DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日)
                        END
                    ) + 1 <= vay.末年年费年度
                    AND DATEDIFF(YEAR, p.申请日,
                        CASE 
                            WHEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日) > DATEADD(MONTH, 1, GETDATE())
                            THEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - 1 - YEAR(p.申请日), p.申请日)
                            ELSE DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日)
                        END
                    ) + 1 >= vay.接管首年
                    AND DATEDIFF(YEAR, p.申请日,
                        CASE 
                            WHEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日) > DATEADD(MONTH, 1, GETDATE())
                            THEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - 1 - YEAR(p.申请日), p.申请日)
                            ELSE DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日)
                        END
                    ) + 1 <= vay.接管末年
                    AND DATEDIFF(YEAR, p.申请日,
                        CASE 
                            WHEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日) > DATEADD(MONTH, 1, GETDATE())
                            THEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - 1 - YEAR(p.申请日), p.申请日)
                            ELSE DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日)
                        END
                    ) + 1 = price.年度
                    AND CASE 
                            WHEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日) > DATEADD(MONTH, 1, GETDATE())
                            THEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - 1 - YEAR(p.申请日), p.申请日)
                            ELSE DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日)
                        END BETWEEN DATEADD(MONTH, -6, GETDATE()) AND DATEADD(MONTH, 1, GETDATE())
            ");
            
            // The LEFT JOIN with paid.申请号 IS NULL keeps only due years that have no row in
            // vwPaidAnnuityYears for the same 申请号 and 年度. For each application, the correlated
            // subquery picks the applicant row with the largest 变更次序, so 是否监管 is tested on the
            // latest change only. A patent whose earlier applicant row is 1 but whose latest is 0
            // drops out. Columns pass through from vwAllAnnuityDue unchanged, so 年度, fee amounts
            // and their types all come from that view.
            migrationBuilder.Sql(@"
                CREATE VIEW vwUnpaidAnnuity AS
                SELECT 
                    curr.申请号,
                    curr.申请日,
                    curr.年度,
                    curr.年费,
                    curr.滞纳金,
                    curr.到期日
                FROM vwAllAnnuityDue curr
                INNER JOIN tblCnPatentApplicant appl ON curr.申请号 = appl.申请号
                LEFT JOIN vwPaidAnnuityYears paid ON curr.申请号 = paid.申请号 
                    AND curr.年度 = paid.年度
                WHERE 
                    paid.申请号 IS NULL
                    AND appl.是否监管 = 1
                    AND appl.变更次序 = (
                        SELECT MAX(变更次序) 
                        FROM tblCnPatentApplicant 
                        WHERE 申请号 = curr.申请号
                    )
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
