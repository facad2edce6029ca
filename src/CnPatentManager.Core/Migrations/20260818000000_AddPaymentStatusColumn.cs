/*
 * Adds a nullable 缴费状态 text column to tblAnnuityYearPlan and marks plan rows that are not payable
 * as 跳过; Down removes the column.
 */
using CnPatentManager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CnPatentManager.Migrations
{
    /// <summary>
    /// 添加缴费状态列到tblAnnuityYearPlan表，并迁移已有数据
    /// </summary>
    [DbContext(typeof(PatentDbContext))]
    [Migration("20260818000000_AddPaymentStatusColumn")]
    public partial class AddPaymentStatusColumn : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "缴费状态",
                table: "tblAnnuityYearPlan",
                type: "nvarchar(10)",
                maxLength: 10,
                nullable: true);

            // Only rows with 是否应缴 = 0 are set; rows where it is 1 or NULL keep a NULL status, and
            // the IS NULL guard leaves any value already present untouched.
            migrationBuilder.Sql(@"
                UPDATE tblAnnuityYearPlan SET 缴费状态 = N'跳过' WHERE 是否应缴 = 0 AND 缴费状态 IS NULL
            ");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "缴费状态",
                table: "tblAnnuityYearPlan");
        }
    }
}
