/*
 * Removes the 恢复费 column from tblAnnuityYearPlan; Down adds it back with its previous nullable
 * decimal(10,2) definition.
 */
using CnPatentManager.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CnPatentManager.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PatentDbContext))]
    [Migration("20260819000000_RemoveRestoreFeeColumn")]
    public partial class RemoveRestoreFeeColumn : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "恢复费",
                table: "tblAnnuityYearPlan");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Re-adding brings back only the column: every row gets NULL, and values held before
            // Up are not recovered.
            migrationBuilder.AddColumn<decimal>(
                name: "恢复费",
                table: "tblAnnuityYearPlan",
                type: "decimal(10,2)",
                nullable: true);
        }
    }
}
