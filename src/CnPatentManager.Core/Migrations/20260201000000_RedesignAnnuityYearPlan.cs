/*
 * Replaces the per-application annuity year range table tblValidAnnuityYear with
 * tblAnnuityYearPlan, which holds one row per application and year, and rebuilds the two annuity
 * views to read from it. Up creates the new table, expands each old range into single-year rows,
 * swaps the views, and only then drops the old table. Down reverses this: it collapses the yearly
 * rows back into one range per application, restores the earlier view definitions and drops the
 * plan table. Both directions depend on this order, because each drop happens after the data it
 * holds has been copied out.
 */
using CnPatentManager.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CnPatentManager.Migrations
{
    /// <summary>
    /// EF Core binds this migration to PatentDbContext and orders it among the others by the id
    /// string in the Migration attribute.
    /// </summary>
    [DbContext(typeof(PatentDbContext))]
    [Migration("20260201000000_RedesignAnnuityYearPlan")]
    public class RedesignAnnuityYearPlan : Migration
    {
        /// <summary>
        /// The steps run in sequence: create the table and index, backfill rows from the old
        /// ranges, replace both views, then drop tblValidAnnuityYear. If the drop ran before the
        /// INSERT ... SELECT, the backfill would have nothing to read.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each row states whether one year (年度) of one application (申请号) is payable (是否应缴,
            // default true) and which multiplier (费减, default 1) the views apply to that year's
            // price.
            migrationBuilder.CreateTable(
                name: "tblAnnuityYearPlan",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    申请号 = table.Column<string>(type: "nvarchar(13)", maxLength: 13, nullable: false),
                    年度 = table.Column<int>(type: "int", nullable: false),
                    是否应缴 = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                    费减 = table.Column<decimal>(type: "decimal(5,2)", nullable: false, defaultValue: 1m),
                    备注 = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // The key is the surrogate identity Id, so the unique index created below is
                    // what allows at most one row per application and year.
                    table.PrimaryKey("PK_tblAnnuityYearPlan", x => x.Id);
                    // 年度 is limited to 1 through 20, which matches the TOP 20 number list the
                    // backfill uses to expand ranges.
                    table.CheckConstraint("CK_计划年度", "年度 BETWEEN 1 AND 20");
                    // Only these multipliers are accepted, and the backfill copies 费减 from the old
                    // table unchanged. If any old row holds another value, the INSERT fails and Up
                    // stops before the old table is dropped.
                    table.CheckConstraint("CK_计划费减", "费减 IN (1, 0.85, 0.7, 0.3, 0.15)");
                    // Cascade delete removes an application's plan rows when its
                    // tblCnPatentBibliography row is deleted.
                    table.ForeignKey(
                        name: "FK_tblAnnuityYearPlan_tblCnPatentBibliography_申请号",
                        column: x => x.申请号,
                        principalTable: "tblCnPatentBibliography",
                        principalColumn: "申请号",
                        onDelete: ReferentialAction.Cascade);
                });

            // The unique pair (申请号, 年度) means the backfill must produce each application-year at
            // most once, or the INSERT fails. The backfill turns each old row into one row per
            // year from ISNULL(接管首年, 首年年费年度) to ISNULL(接管末年, 末年年费年度), with 是否应缴 set to 1. For
            // example, 首年年费年度 3, 末年年费年度 10, 接管首年 5 and a null 接管末年 produce years 5 to 10, which is
            // six rows.
            migrationBuilder.CreateIndex(
                name: "UQ_申请号年度",
                table: "tblAnnuityYearPlan",
                columns: new[] { "申请号", "年度" },
                unique: true);

            // Migrate data from tblValidAnnuityYear: convert each range into individual year records
            migrationBuilder.Sql(@"
                INSERT INTO tblAnnuityYearPlan (申请号, 年度, 是否应缴, 费减, 备注)
                SELECT v.申请号, n.num, 1, v.费减, v.备注
                FROM tblValidAnnuityYear v
                INNER JOIN (
                    SELECT TOP 20 ROW_NUMBER() OVER (ORDER BY (SELECT NULL)) AS num
                    FROM sys.all_objects
                ) n ON n.num BETWEEN ISNULL(v.接管首年, v.首年年费年度) AND ISNULL(v.接管末年, v.末年年费年度)
            ");

            // Drop and recreate views: vwAllAnnuityDue and vwUnpaidAnnuity
            migrationBuilder.Sql("DROP VIEW IF EXISTS vwUnpaidAnnuity;");
            // vwUnpaidAnnuity selects from vwAllAnnuityDue, so it is dropped first and recreated
            // after it.
            migrationBuilder.Sql("DROP VIEW IF EXISTS vwAllAnnuityDue;");

            // Let T be now plus one month. The anniversary D is the application date moved to T's
            // year, stepped back one year if that lands after T. 年度 is the year count to D plus 1,
            // and 到期日 is D itself. Example: 申请日 2020-03-15 and now 2025-02-20 give T 2025-03-20
            // and D 2025-03-15, so 年度 is 6. Rows are kept only when 年度 equals a payable plan year
            // and D falls between six months ago and T. 年费 is the price for that type and year
            // times 费减. 滞纳金 starts once D has passed: it is 5% of the unreduced price for each
            // whole month past the first, and GREATEST keeps it at 0 or above. If now is
            // 2025-05-20, the count is 2 months, plus 1 because day 15 is before day 20, minus 1,
            // which gives 2, so 10% of the price. The same D expression is written out at each use
            // because SQL Server views cannot hold variables.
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
                    CAST(price.价格 * py.费减 AS decimal(10,2)) AS 年费,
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
                INNER JOIN tblAnnuityYearPlan py ON p.申请号 = py.申请号
                INNER JOIN tblCnPatentAnnuityPrice price ON p.专利类型 = price.专利类型 AND price.年度 = py.年度
                WHERE 
                    p.申请日 IS NOT NULL
                    AND p.案件状态 = N'专利权维持'
                    AND py.是否应缴 = 1
                    AND DATEDIFF(YEAR, p.申请日,
                        CASE 
                            WHEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日) > DATEADD(MONTH, 1, GETDATE())
                            THEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - 1 - YEAR(p.申请日), p.申请日)
                            ELSE DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日)
                        END
                    ) + 1 = py.年度
                    AND CASE 
                            WHEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日) > DATEADD(MONTH, 1, GETDATE())
                            THEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - 1 - YEAR(p.申请日), p.申请日)
                            ELSE DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日)
                        END BETWEEN DATEADD(MONTH, -6, GETDATE()) AND DATEADD(MONTH, 1, GETDATE())
            ");

            // Lists due rows with no matching application and year in vwPaidAnnuityYears, the LEFT
            // JOIN with an IS NULL test. A row is kept only if the applicant record with the
            // highest 变更次序 for that application has 是否监管 = 1, so earlier applicant records do not
            // count.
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

            // The old table is dropped last, after its rows have been copied and no view refers to
            // it any more.
            migrationBuilder.DropTable(name: "tblValidAnnuityYear");
        }

        /// <summary>
        /// Rolls back to one range per application. Per-year detail is lost: gaps are merged into
        /// the range (years 3, 4 and 7 become 3 to 7), 是否应缴 is ignored, mixed 费减 values fall back
        /// to 1, and 备注 is set to NULL.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The old table uses 申请号 as its primary key, which is why the data copy groups the
            // plan rows by application and writes one row each.
            migrationBuilder.CreateTable(
                name: "tblValidAnnuityYear",
                columns: table => new
                {
                    申请号 = table.Column<string>(type: "nvarchar(13)", maxLength: 13, nullable: false),
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    首年年费年度 = table.Column<int>(type: "int", nullable: false),
                    末年年费年度 = table.Column<int>(type: "int", nullable: false),
                    接管首年 = table.Column<int>(type: "int", nullable: false),
                    费减 = table.Column<decimal>(type: "decimal(5,2)", nullable: false, defaultValue: 1m),
                    接管末年 = table.Column<int>(type: "int", nullable: false),
                    备注 = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // With 申请号 as the key, a second range for the same application cannot be
                    // stored.
                    table.PrimaryKey("PK_tblValidAnnuityYear", x => x.申请号);
                    // A range must not end before it starts.
                    table.CheckConstraint("CK_年度范围", "末年年费年度 >= 首年年费年度");
                    // The start of 接管首年 may not come before the start of 首年年费年度.
                    table.CheckConstraint("CK_接管与年费关系", "接管首年 IS NULL OR 接管首年 >= 首年年费年度");
                    // 接管末年 is limited to the same 1 to 20 span as the plan table.
                    table.CheckConstraint("CK_接管末年", "接管末年 IS NULL OR (接管末年 BETWEEN 1 AND 20)");
                    // The end of 接管末年 may not come after 末年年费年度.
                    table.CheckConstraint("CK_接管末年与年费关系", "接管末年 IS NULL OR 接管末年 <= 末年年费年度");
                    // When both 接管 bounds are present, they must form a forward range.
                    table.CheckConstraint("CK_接管范围", "接管末年 IS NULL OR 接管首年 IS NULL OR 接管末年 >= 接管首年");
                    table.CheckConstraint("CK_接管首年", "接管首年 IS NULL OR (接管首年 BETWEEN 1 AND 20)");
                    table.CheckConstraint("CK_末年年费年度", "末年年费年度 BETWEEN 1 AND 20");
                    table.CheckConstraint("CK_首年年费年度", "首年年费年度 BETWEEN 1 AND 20");
                    // Cascade delete matches the plan table, so deleting a bibliography row
                    // removes its range.
                    table.ForeignKey(
                        name: "FK_tblValidAnnuityYear_tblCnPatentBibliography_申请号",
                        column: x => x.申请号,
                        principalTable: "tblCnPatentBibliography",
                        principalColumn: "申请号",
                        onDelete: ReferentialAction.Cascade);
                });

            // Migrate data back from tblAnnuityYearPlan: collapse each application's years into one range
            migrationBuilder.Sql(@"
                INSERT INTO tblValidAnnuityYear (申请号, 首年年费年度, 末年年费年度, 接管首年, 接管末年, 费减, 备注)
                SELECT p.申请号, MIN(p.年度), MAX(p.年度), MIN(p.年度), MAX(p.年度), 
                       CASE WHEN MIN(p.费减) = MAX(p.费减) THEN MIN(p.费减) ELSE 1 END,
                       NULL
                FROM tblAnnuityYearPlan p
                GROUP BY p.申请号
            ");

            // Drops the dependent view first, as in Up.
            migrationBuilder.Sql("DROP VIEW IF EXISTS vwUnpaidAnnuity;");
            migrationBuilder.Sql("DROP VIEW IF EXISTS vwAllAnnuityDue;");

            // Restores the earlier view logic. The anniversary is taken against now with no
            // one-month look-ahead, 滞纳金 is always 0, and 到期日 is one year after that anniversary. A
            // year appears only when it is greater than 首年年费年度 and at most 末年年费年度. The price row
            // is matched on the computed year in the WHERE clause.
            migrationBuilder.Sql(@"
                CREATE VIEW vwAllAnnuityDue AS
                SELECT 
                    p.申请号,
                    p.申请日,
                    CAST(DATEDIFF(YEAR, p.申请日,
                        CASE 
                            WHEN DATEADD(YEAR, YEAR(GETDATE()) - YEAR(p.申请日), p.申请日) > GETDATE()
                            THEN DATEADD(YEAR, YEAR(GETDATE()) - 1 - YEAR(p.申请日), p.申请日)
                            ELSE DATEADD(YEAR, YEAR(GETDATE()) - YEAR(p.申请日), p.申请日)
                        END
                    ) + 1 AS INT) AS 年度,
                    p.专利类型,
                    CAST(price.价格 * vay.费减 AS decimal(10,2)) AS 年费,
                    CAST(0 AS decimal(10,2)) AS 滞纳金,
                    DATEADD(YEAR, 
                        DATEDIFF(YEAR, p.申请日,
                            CASE 
                                WHEN DATEADD(YEAR, YEAR(GETDATE()) - YEAR(p.申请日), p.申请日) > GETDATE()
                                THEN DATEADD(YEAR, YEAR(GETDATE()) - 1 - YEAR(p.申请日), p.申请日)
                                ELSE DATEADD(YEAR, YEAR(GETDATE()) - YEAR(p.申请日), p.申请日)
                            END
                        ) + 1,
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
                            WHEN DATEADD(YEAR, YEAR(GETDATE()) - YEAR(p.申请日), p.申请日) > GETDATE()
                            THEN DATEADD(YEAR, YEAR(GETDATE()) - 1 - YEAR(p.申请日), p.申请日)
                            ELSE DATEADD(YEAR, YEAR(GETDATE()) - YEAR(p.申请日), p.申请日)
                        END
                    ) + 1 > vay.首年年费年度
                    AND DATEDIFF(YEAR, p.申请日,
                        CASE 
                            WHEN DATEADD(YEAR, YEAR(GETDATE()) - YEAR(p.申请日), p.申请日) > GETDATE()
                            THEN DATEADD(YEAR, YEAR(GETDATE()) - 1 - YEAR(p.申请日), p.申请日)
                            ELSE DATEADD(YEAR, YEAR(GETDATE()) - YEAR(p.申请日), p.申请日)
                        END
                    ) + 1 <= vay.末年年费年度
                    AND DATEDIFF(YEAR, p.申请日,
                        CASE 
                            WHEN DATEADD(YEAR, YEAR(GETDATE()) - YEAR(p.申请日), p.申请日) > GETDATE()
                            THEN DATEADD(YEAR, YEAR(GETDATE()) - 1 - YEAR(p.申请日), p.申请日)
                            ELSE DATEADD(YEAR, YEAR(GETDATE()) - YEAR(p.申请日), p.申请日)
                        END
                    ) + 1 = price.年度
            ");

            // The definition is identical to the one Up creates; it is rebuilt because
            // vwAllAnnuityDue was dropped and replaced under it.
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

            // The plan table is dropped last, because the copy back into tblValidAnnuityYear reads
            // from it.
            migrationBuilder.DropTable(name: "tblAnnuityYearPlan");
        }
    }
}
