/*
 * Removes the CK_案件状态 check constraint from tblCnPatentBibliography, so 案件状态 is no longer limited
 * to a fixed list of values; Down puts the constraint back.
 */
using CnPatentManager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CnPatentManager.Migrations
{
    /// <summary>
    /// 移除tblCnPatentBibliography表的CK_案件状态旧约束
    /// </summary>
    [DbContext(typeof(PatentDbContext))]
    [Migration("20260815000000_DropOldStatusCheckConstraint")]
    public partial class DropOldStatusCheckConstraint : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropCheckConstraint(
                name: "CK_案件状态",
                table: "tblCnPatentBibliography");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Adding the constraint back checks existing rows, so any 案件状态 outside these four
            // values makes the rollback fail; NULL still passes.
            migrationBuilder.AddCheckConstraint(
                name: "CK_案件状态",
                table: "tblCnPatentBibliography",
                sql: "案件状态 IN (N'专利权维持', N'已失效', N'已放弃', N'审查中')");
        }
    }
}
