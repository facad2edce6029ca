/*
 * Adds the 放弃日期 and 是否放弃 columns to tblCnPatentBibliography and rebuilds vwAllAnnuityDue and
 * vwUnpaidAnnuity so that abandoned patents drop out of the due and unpaid annuity lists. The view
 * SQL repeats the AddAnnuityPaymentStatus definitions with one extra filter, ISNULL(是否放弃, 0) = 0.
 * Down drops both views and the columns, then replays the earlier CREATE VIEW statements taken
 * from that migration's Up.
 */
using System;
using CnPatentManager.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

#nullable disable

namespace CnPatentManager.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PatentDbContext))]
    [Migration("20260817000000_AddPatentAbandonFlag")]
    public partial class AddPatentAbandonFlag : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ── tblCnPatentBibliography: 新增"放弃日期"和"是否放弃"字段 ──
            migrationBuilder.AddColumn<DateTime>(
                name: "放弃日期",
                table: "tblCnPatentBibliography",
                type: "date",
                nullable: true);

            // The column is non-null with a false default, so existing rows get 0 and stay in the
            // due lists until they are marked abandoned.
            migrationBuilder.AddColumn<bool>(
                name: "是否放弃",
                table: "tblCnPatentBibliography",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // vwUnpaidAnnuity selects from vwAllAnnuityDue, so it is dropped first and recreated
            // after it below. vwOrderedAnnuityYears is left as it is and still feeds the unpaid
            // view's ordered-years check.
            migrationBuilder.Sql(@"DROP VIEW IF EXISTS vwUnpaidAnnuity");
            // Both views are dropped before being recreated because CREATE VIEW fails when a view
            // of that name already exists.
            migrationBuilder.Sql(@"DROP VIEW IF EXISTS vwAllAnnuityDue");

            // Apart from the abandon filter, rows are chosen as before. The current annuity year
            // comes from the latest anniversary within one month ahead, and that anniversary must
            // lie between six months back and one month ahead. The patent must also have status
            // 专利权维持 and 是否应缴 = 1. The first-year and late-fee rules are unchanged.
            migrationBuilder.Sql(@"
                CREATE VIEW vwAllAnnuityDue AS
                SELECT 
                    p.申请号,
                    p.申请日,
                    d.当前年度 AS 年度,
                    p.专利类型,
                    CAST(price.价格 * py.费减 AS decimal(10,2)) AS 年费,
                    CAST(
                        CASE 
                            WHEN py.是否首年 = 1 
                                 OR (p.公告日 IS NULL AND py.年度 = (SELECT MIN(年度) FROM tblAnnuityYearPlan p2 WHERE p2.申请号 = py.申请号))
                            THEN 0
                            ELSE 
                                CASE 
                                    WHEN d.生日 < GETDATE()
                                    THEN GREATEST(0,
                                        (DATEDIFF(MONTH, d.生日, GETDATE()) 
                                         + CASE WHEN DAY(d.生日) < DAY(GETDATE()) THEN 1 ELSE 0 END 
                                         - 1) * 0.05 * price.价格
                                    )
                                    ELSE 0
                                END
                        END
                    AS decimal(10,2)) AS 滞纳金,
                    py.恢复费,
                    d.到期日
                FROM tblCnPatentBibliography p
                INNER JOIN tblAnnuityYearPlan py ON p.申请号 = py.申请号
                INNER JOIN tblCnPatentAnnuityPrice price ON p.专利类型 = price.专利类型 AND price.年度 = py.年度
                CROSS APPLY (
                    SELECT 
                        CASE 
                            WHEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日) > DATEADD(MONTH, 1, GETDATE())
                            THEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - 1 - YEAR(p.申请日), p.申请日)
                            ELSE DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日)
                        END AS 生日,
                        CAST(DATEDIFF(YEAR, p.申请日,
                            CASE 
                                WHEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日) > DATEADD(MONTH, 1, GETDATE())
                                THEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - 1 - YEAR(p.申请日), p.申请日)
                                ELSE DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日)
                            END
                        ) + 1 AS INT) AS 当前年度,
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
                ) d
                WHERE 
                    p.申请日 IS NOT NULL
                    AND ISNULL(p.是否放弃, 0) = 0
                    AND p.案件状态 = N'专利权维持'
                    AND py.是否应缴 = 1
                    AND d.当前年度 = py.年度
                    AND (p.公告日 IS NULL OR d.当前年度 > DATEDIFF(YEAR, p.申请日, p.公告日) + CASE WHEN DATEADD(YEAR, DATEDIFF(YEAR, p.申请日, p.公告日), p.申请日) > p.公告日 THEN 0 ELSE 1 END)
                    AND d.生日 BETWEEN DATEADD(MONTH, -6, GETDATE()) AND DATEADD(MONTH, 1, GETDATE())
            ");

            // 创建未缴纳年费视图
            migrationBuilder.Sql(@"
                CREATE VIEW vwUnpaidAnnuity AS
                SELECT 
                    curr.申请号,
                    curr.申请日,
                    curr.年度,
                    curr.年费,
                    curr.滞纳金,
                    curr.恢复费,
                    curr.到期日
                FROM vwAllAnnuityDue curr
                INNER JOIN tblCnPatentApplicant appl ON curr.申请号 = appl.申请号
                LEFT JOIN vwPaidAnnuityYears paid ON curr.申请号 = paid.申请号 
                    AND curr.年度 = paid.年度
                LEFT JOIN vwOrderedAnnuityYears ord ON curr.申请号 = ord.申请号 
                    AND curr.年度 = ord.年度
                WHERE 
                    paid.申请号 IS NULL
                    AND ord.申请号 IS NULL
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
            // The views read 是否放弃, so they are dropped before the columns are, and no view is left
            // referring to a removed column.
            migrationBuilder.Sql(@"DROP VIEW IF EXISTS vwUnpaidAnnuity");
            migrationBuilder.Sql(@"DROP VIEW IF EXISTS vwAllAnnuityDue");

            migrationBuilder.DropColumn(
                name: "放弃日期",
                table: "tblCnPatentBibliography");

            // Abandon flags and dates set since Up are lost. After the columns go, the loop below
            // builds a fresh AddAnnuityPaymentStatus and reads its UpOperations, the operations
            // its Up records. It re-issues only the SqlOperation text containing one of the two
            // CREATE VIEW headers, in recorded order, so vwAllAnnuityDue is created before
            // vwUnpaidAnnuity. Any edit to that migration's view SQL changes what this rollback
            // restores.
            migrationBuilder.DropColumn(
                name: "是否放弃",
                table: "tblCnPatentBibliography");

            // 重建上一迁移（AddAnnuityPaymentStatus）所建的两个视图
            foreach (var sql in new AddAnnuityPaymentStatus().UpOperations.OfType<SqlOperation>().Select(o => o.Sql)
                         .Where(s => s.Contains("CREATE VIEW vwAllAnnuityDue") || s.Contains("CREATE VIEW vwUnpaidAnnuity")))
                migrationBuilder.Sql(sql);
        }
    }
}
