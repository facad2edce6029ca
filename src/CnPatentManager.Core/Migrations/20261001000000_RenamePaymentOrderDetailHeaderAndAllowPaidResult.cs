/*
 * Renames the 票据指头 column of tblPaymentOrderDetails to 票据抬头 and widens CK_订单支付结果 on
 * tblPaymentOrder to accept 已支付; Down reverses both.
 */
using CnPatentManager.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CnPatentManager.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PatentDbContext))]
    [Migration("20261001000000_RenamePaymentOrderDetailHeaderAndAllowPaidResult")]
    public partial class RenamePaymentOrderDetailHeaderAndAllowPaidResult : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.RenameColumn(
                name: "票据指头",
                table: "tblPaymentOrderDetails",
                newName: "票据抬头");

            // A check constraint cannot be changed in place, so it is dropped and then added again
            // under the same name.
            migrationBuilder.DropCheckConstraint(
                name: "CK_订单支付结果",
                table: "tblPaymentOrder");

            migrationBuilder.AddCheckConstraint(
                name: "CK_订单支付结果",
                table: "tblPaymentOrder",
                sql: "支付结果 IS NULL OR 支付结果 IN (N'成功', N'失败', N'处理中', N'已取消', N'已支付')");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropCheckConstraint(
                name: "CK_订单支付结果",
                table: "tblPaymentOrder");

            // 旧的取值集合没有「已支付」，回滚前把它记回「成功」
            migrationBuilder.Sql("UPDATE tblPaymentOrder SET 支付结果 = N'成功' WHERE 支付结果 = N'已支付'");

            // The constraint is checked against existing rows when it is added, so the update
            // above must run first; otherwise any 已支付 row would make this step fail.
            migrationBuilder.AddCheckConstraint(
                name: "CK_订单支付结果",
                table: "tblPaymentOrder",
                sql: "支付结果 IS NULL OR 支付结果 IN (N'成功', N'失败', N'处理中', N'已取消')");

            // The rename does not depend on the constraint steps and could run before or after
            // them.
            migrationBuilder.RenameColumn(
                name: "票据抬头",
                table: "tblPaymentOrderDetails",
                newName: "票据指头");
        }
    }
}
