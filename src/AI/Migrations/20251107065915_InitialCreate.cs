using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

#nullable disable

namespace CnPatentManager.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("DROP VIEW IF EXISTS vwUnpaidAnnuity;");
            migrationBuilder.Sql("DROP VIEW IF EXISTS vwAllAnnuityDue;");
            migrationBuilder.Sql("DROP VIEW IF EXISTS vwPaidAnnuityYears;");

            migrationBuilder.DropTable(
                name: "tblCnPatentAnnuityPrice");

            migrationBuilder.DropTable(
                name: "tblCnPatentApplicant");

            migrationBuilder.DropTable(
                name: "tblCustomer");

            migrationBuilder.DropTable(
                name: "tblPaymentOrderDetail");

            migrationBuilder.DropTable(
                name: "tblReceiptDetails");

            migrationBuilder.DropTable(
                name: "tblValidAnnuityYear");

            migrationBuilder.DropTable(
                name: "tblPaymentOrder");

            migrationBuilder.DropTable(
                name: "tblAnnuityReceipt");

            migrationBuilder.DropTable(
                name: "tblCnPatentBibliography");
        }
    }
}
