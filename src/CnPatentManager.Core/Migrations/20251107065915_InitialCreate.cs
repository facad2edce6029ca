/*
 * Builds the SQL Server schema for patent records, applicants, annuity prices, receipts, payment
 * orders and customers, and seeds the yearly price table. It then creates three views that work
 * out which annuity years are due and still unpaid. Up must create each principal table before any
 * table with a foreign key to it, and must create the views after all tables, because
 * vwUnpaidAnnuity selects from the other two views. Down reverses this: views first, then each
 * dependent table before the table it references. The views read GETDATE(), so the rows they
 * return change with the day they are queried.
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
    [Migration("20251107065915_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Holds at most one price row per 年度 and 专利类型, enforced by UQ_年度专利类型 below.
            // vwAllAnnuityDue joins this table on 专利类型 only, then keeps the single row whose 年度
            // equals the computed year. If a type has no row for that year, the patent gets no due
            // row.
            migrationBuilder.CreateTable(
                name: "tblCnPatentAnnuityPrice",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    年度 = table.Column<int>(type: "int", nullable: false),
                    专利类型 = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    价格 = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    减70 = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    减85 = table.Column<decimal>(type: "decimal(10,2)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tblCnPatentAnnuityPrice", x => x.Id);
                    table.CheckConstraint("CK_价格", "价格 > 0");
                    // The 1–20 range covers every seeded year; the largest is 20, for 发明.
                    table.CheckConstraint("CK_价格年度", "年度 BETWEEN 1 AND 20");
                    // These three strings must match the values produced by the computed 专利类型
                    // column in tblCnPatentBibliography. If they differ, the view join on 专利类型
                    // matches nothing.
                    table.CheckConstraint("CK_价格专利类型", "专利类型 IN (N'发明', N'实用新型', N'外观设计')");
                    // Together with CK_价格 and CK_减85价格, every row must satisfy 0 < 减85 < 减70 < 价格.
                    // For example, the seeded 900 / 270 / 135 passes.
                    table.CheckConstraint("CK_减70价格", "减70 > 0 AND 减70 < 价格");
                    table.CheckConstraint("CK_减85价格", "减85 > 0 AND 减85 < 减70");
                });

            // Central table that the other tables hang off. 申请号 is the primary key; 序号 is an
            // identity column but not the key. 专利类型 is a stored computed column derived from the
            // fifth character of 申请号, so inserts never supply it.
            migrationBuilder.CreateTable(
                name: "tblCnPatentBibliography",
                columns: table => new
                {
                    申请号 = table.Column<string>(type: "nvarchar(13)", maxLength: 13, nullable: false),
                    序号 = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    申请日 = table.Column<DateTime>(type: "date", nullable: false),
                    专利名称 = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    纸质文件接收 = table.Column<DateTime>(type: "date", nullable: true),
                    文件寄送 = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    费用清单 = table.Column<DateTime>(type: "date", nullable: true),
                    专利类型 = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false, computedColumnSql: "\r\n                    CASE SUBSTRING(申请号, 5, 1)\r\n                        WHEN '1' THEN N'发明'\r\n                        WHEN '8' THEN N'发明'\r\n                        WHEN '2' THEN N'实用新型'\r\n                        WHEN '9' THEN N'实用新型'\r\n                        WHEN '3' THEN N'外观设计'\r\n                        WHEN '6' THEN N'外观设计'\r\n                    END\r\n                ", stored: true),
                    文件 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    案件状态 = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false, defaultValue: "专利权维持"),
                    专利证书接收 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    云文件协同 = table.Column<DateTime>(type: "datetime", nullable: false, defaultValueSql: "GETDATE()"),
                    登记日 = table.Column<DateTime>(type: "datetime", nullable: false, defaultValueSql: "GETDATE()")
                },
                constraints: table =>
                {
                    // Principal key for four foreign keys: tblAnnuityReceipt,
                    // tblCnPatentApplicant, tblValidAnnuityYear and tblPaymentOrderDetail.
                    // Deleting a row cascades to applicants and valid-year rows, but is refused
                    // while receipts or order lines still reference it.
                    table.PrimaryKey("PK_tblCnPatentBibliography", x => x.申请号);
                    // The default 专利权维持 is one of the allowed values. It is also the only status
                    // vwAllAnnuityDue accepts, so any other status hides the patent from the due
                    // views.
                    table.CheckConstraint("CK_案件状态", "案件状态 IN (N'专利权维持', N'已失效', N'已放弃', N'审查中')");
                    // The fifth character may only be 1, 2, 3, 6, 8 or 9, exactly the cases
                    // handled by the computed 专利类型 CASE, so that CASE always finds a match. For
                    // example, '2020210000001' has '2' in fifth place and yields 实用新型. The pattern
                    // fixes the first 12 characters, and LEN = 13 adds one more character of any
                    // kind.
                    table.CheckConstraint("CK_申请号格式", "申请号 LIKE '20[0-9][0-9][123689][0-9][0-9][0-9][0-9][0-9][0-9][0-9]%' AND LEN(申请号) = 13");
                });

            // No foreign key in this migration points at tblCustomer. tblPaymentOrder.客户Id is a
            // plain int, so the database does not check it against this table.
            migrationBuilder.CreateTable(
                name: "tblCustomer",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    名称 = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    英文名称 = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    开户行 = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    邮编 = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    账户 = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    统一社会信用代码 = table.Column<string>(type: "nvarchar(18)", maxLength: 18, nullable: true),
                    电话 = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    联系人 = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    地址 = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    备注 = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    创建时间 = table.Column<DateTime>(type: "datetime", nullable: false, defaultValueSql: "GETDATE()")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tblCustomer", x => x.Id);
                    // NULL passes; any stored code must be exactly 18 characters long. No check is
                    // made on which characters it contains.
                    table.CheckConstraint("CK_客户信用代码", "统一社会信用代码 IS NULL OR LEN(统一社会信用代码) = 18");
                    // Same pattern as the credit-code check: NULL passes, otherwise the length
                    // must be exactly 6.
                    table.CheckConstraint("CK_客户邮编", "邮编 IS NULL OR LEN(邮编) = 6");
                });

            // Keyed by the caller-supplied string 订单号, with no identity column.
            // tblPaymentOrderDetail rows reference it as their parent order.
            migrationBuilder.CreateTable(
                name: "tblPaymentOrder",
                columns: table => new
                {
                    订单号 = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    客户Id = table.Column<int>(type: "int", nullable: false),
                    订单生成时间 = table.Column<DateTime>(type: "datetime", nullable: false, defaultValueSql: "GETDATE()"),
                    缴费人 = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    支付方式 = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    订单交易号 = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    缴费金额 = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    手机号 = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    第三方交易号 = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    备注 = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    支付结果 = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    支付结果通知时间 = table.Column<DateTime>(type: "datetime", nullable: true),
                    第三方状态码 = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    第三方状态描述 = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tblPaymentOrder", x => x.订单号);
                    // Zero is allowed, so an order with amount 0.00 passes; only negative amounts
                    // are rejected.
                    table.CheckConstraint("CK_订单缴费金额", "缴费金额 >= 0");
                    // Enforces a minimum length only: 11 or more characters of any kind passes.
                    table.CheckConstraint("CK_订单手机号", "手机号 IS NULL OR LEN(手机号) >= 11");
                    // NULL or one of the four listed results. IX_支付结果 below indexes this column
                    // for filtering by result.
                    table.CheckConstraint("CK_订单支付结果", "支付结果 IS NULL OR 支付结果 IN (N'成功', N'失败', N'处理中', N'已取消')");
                });

            // A receipt header keyed by 票据号码, with its line items in tblReceiptDetails.
            // vwPaidAnnuityYears joins the two to find which annuity years a receipt covers. The
            // 申请号 it reports comes from this header.
            migrationBuilder.CreateTable(
                name: "tblAnnuityReceipt",
                columns: table => new
                {
                    票据号码 = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    序号 = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    发票号码 = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    网上缴费网址 = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    缴费日期 = table.Column<DateTime>(type: "date", nullable: false),
                    开票日期 = table.Column<DateTime>(type: "date", nullable: true),
                    申请号 = table.Column<string>(type: "nvarchar(13)", maxLength: 13, nullable: false),
                    总金额 = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    交款人统一社会信用代码 = table.Column<string>(type: "nvarchar(18)", maxLength: 18, nullable: true),
                    交款人 = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    缴费方式 = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    收款账号 = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    备注 = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    录入时间 = table.Column<DateTime>(type: "datetime", nullable: false, defaultValueSql: "GETDATE()")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tblAnnuityReceipt", x => x.票据号码);
                    // NULL passes; otherwise only the five listed payment methods are accepted.
                    table.CheckConstraint("CK_缴费方式", "缴费方式 IS NULL OR 缴费方式 IN (N'网上缴费', N'银行转账', N'现金', N'支票', N'其他')");
                    table.CheckConstraint("CK_信用代码", "交款人统一社会信用代码 IS NULL OR LEN(交款人统一社会信用代码) = 18");
                    table.CheckConstraint("CK_总金额", "总金额 >= 0");
                    // Restrict means a bibliography row cannot be deleted while any receipt
                    // references it. The receipt must be removed first, and its detail lines
                    // cascade with it.
                    table.ForeignKey(
                        name: "FK_tblAnnuityReceipt_tblCnPatentBibliography_申请号",
                        column: x => x.申请号,
                        principalTable: "tblCnPatentBibliography",
                        principalColumn: "申请号",
                        onDelete: ReferentialAction.Restrict);
                });

            // Many rows per 申请号. Rows sharing a 变更次序 form one applicant set, and 申请人序号 numbers the
            // applicants within that set. vwUnpaidAnnuity only looks at the set with the highest
            // 变更次序.
            migrationBuilder.CreateTable(
                name: "tblCnPatentApplicant",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    申请号 = table.Column<string>(type: "nvarchar(13)", maxLength: 13, nullable: false),
                    名称 = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    申请人序号 = table.Column<int>(type: "int", nullable: false, defaultValue: 1),
                    变更次序 = table.Column<int>(type: "int", nullable: false, defaultValue: 0),
                    变更日期 = table.Column<DateTime>(type: "date", nullable: true),
                    费减 = table.Column<decimal>(type: "decimal(5,2)", nullable: false, defaultValue: 1m),
                    是否监管 = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                    备注 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    生成时间 = table.Column<DateTime>(type: "datetime", nullable: false, defaultValueSql: "GETDATE()")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tblCnPatentApplicant", x => x.Id);
                    table.CheckConstraint("CK_变更次序", "变更次序 >= 0");
                    // Only these five multipliers are accepted, and the default 1 is among them.
                    // The views shown here do not read this column; vwAllAnnuityDue takes its
                    // multiplier from tblValidAnnuityYear.费减.
                    table.CheckConstraint("CK_费减", "费减 IN (1, 0.85, 0.7, 0.3, 0.15)");
                    table.CheckConstraint("CK_申请人序号", "申请人序号 > 0");
                    // Cascade: deleting the bibliography row also deletes all its applicant rows.
                    table.ForeignKey(
                        name: "FK_tblCnPatentApplicant_tblCnPatentBibliography_申请号",
                        column: x => x.申请号,
                        principalTable: "tblCnPatentBibliography",
                        principalColumn: "申请号",
                        onDelete: ReferentialAction.Cascade);
                });

            // The key is 申请号, not Id, so each patent has at most one row. vwAllAnnuityDue
            // inner-joins this table, so a patent without a row here is never listed as due.
            migrationBuilder.CreateTable(
                name: "tblValidAnnuityYear",
                columns: table => new
                {
                    申请号 = table.Column<string>(type: "nvarchar(13)", maxLength: 13, nullable: false),
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    首年年费年度 = table.Column<int>(type: "int", nullable: false),
                    末年年费年度 = table.Column<int>(type: "int", nullable: false),
                    费减 = table.Column<decimal>(type: "decimal(5,2)", nullable: false, defaultValue: 1m),
                    接管首年 = table.Column<int>(type: "int", nullable: false),
                    接管末年 = table.Column<int>(type: "int", nullable: false),
                    监管人 = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tblValidAnnuityYear", x => x.申请号);
                    // The checks below chain into 1 ≤ 首年年费年度 ≤ 接管首年 ≤ 接管末年 ≤ 末年年费年度 ≤ 20. For
                    // example, 3 / 5 / 10 / 20 passes, while 接管首年 = 2 with 首年年费年度 = 3 fails
                    // CK_接管与年费关系.
                    table.CheckConstraint("CK_接管范围", "接管末年 IS NULL OR 接管首年 IS NULL OR 接管末年 >= 接管首年");
                    table.CheckConstraint("CK_接管末年", "接管末年 IS NULL OR (接管末年 BETWEEN 1 AND 20)");
                    table.CheckConstraint("CK_接管末年与年费关系", "接管末年 IS NULL OR 接管末年 <= 末年年费年度");
                    table.CheckConstraint("CK_接管首年", "接管首年 IS NULL OR (接管首年 BETWEEN 1 AND 20)");
                    table.CheckConstraint("CK_接管与年费关系", "接管首年 IS NULL OR 接管首年 >= 首年年费年度");
                    table.CheckConstraint("CK_末年年费年度", "末年年费年度 BETWEEN 1 AND 20");
                    table.CheckConstraint("CK_年度范围", "末年年费年度 >= 首年年费年度");
                    table.CheckConstraint("CK_首年年费年度", "首年年费年度 BETWEEN 1 AND 20");
                    // Cascade: the valid-year row disappears together with its bibliography row.
                    table.ForeignKey(
                        name: "FK_tblValidAnnuityYear_tblCnPatentBibliography_申请号",
                        column: x => x.申请号,
                        principalTable: "tblCnPatentBibliography",
                        principalColumn: "申请号",
                        onDelete: ReferentialAction.Cascade);
                });

            // Line items of a payment order. UQ_订单序号 makes 序号 unique within one order, and CK_明细序号
            // keeps it at 1 or above.
            migrationBuilder.CreateTable(
                name: "tblPaymentOrderDetail",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    上级缴费订单号 = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    序号 = table.Column<int>(type: "int", nullable: false),
                    申请号 = table.Column<string>(type: "nvarchar(13)", maxLength: 13, nullable: false),
                    缴费人 = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    统一社会信用代码 = table.Column<string>(type: "nvarchar(18)", maxLength: 18, nullable: true),
                    费用事由 = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    费用金额 = table.Column<decimal>(type: "decimal(10,2)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tblPaymentOrderDetail", x => x.Id);
                    table.CheckConstraint("CK_明细费用金额", "费用金额 >= 0");
                    table.CheckConstraint("CK_明细统一社会信用代码", "统一社会信用代码 IS NULL OR LEN(统一社会信用代码) = 18");
                    table.CheckConstraint("CK_明细序号", "序号 > 0");
                    // Restrict: a patent that still appears on any order line cannot be deleted.
                    table.ForeignKey(
                        name: "FK_tblPaymentOrderDetail_tblCnPatentBibliography_申请号",
                        column: x => x.申请号,
                        principalTable: "tblCnPatentBibliography",
                        principalColumn: "申请号",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade: deleting an order removes all its lines. Unlike the patent link
                    // above, nothing blocks the delete.
                    table.ForeignKey(
                        name: "FK_tblPaymentOrderDetail_tblPaymentOrder_上级缴费订单号",
                        column: x => x.上级缴费订单号,
                        principalTable: "tblPaymentOrder",
                        principalColumn: "订单号",
                        onDelete: ReferentialAction.Cascade);
                });

            // Line items of a receipt. Here 申请号 is nvarchar(50), nullable and has no foreign key,
            // so it is not checked against tblCnPatentBibliography. The views take 申请号 from the
            // receipt header instead.
            migrationBuilder.CreateTable(
                name: "tblReceiptDetails",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    票据号码 = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    申请号 = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    项目名称 = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    数量 = table.Column<int>(type: "int", nullable: false, defaultValue: 1),
                    单价 = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    金额 = table.Column<decimal>(type: "decimal(10,2)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tblReceiptDetails", x => x.Id);
                    table.CheckConstraint("CK_单价", "单价 >= 0");
                    // 金额 must equal 数量 × 单价 within less than one cent. For example, 数量 2 at 单价
                    // 450.00 requires 金额 = 900.00; 900.01 fails.
                    table.CheckConstraint("CK_金额计算", "ABS(金额 - 数量 * 单价) < 0.01");
                    table.CheckConstraint("CK_明细金额", "金额 >= 0");
                    table.CheckConstraint("CK_数量", "数量 > 0");
                    table.ForeignKey(
                        name: "FK_tblReceiptDetails_tblAnnuityReceipt_票据号码",
                        column: x => x.票据号码,
                        principalTable: "tblAnnuityReceipt",
                        principalColumn: "票据号码",
                        onDelete: ReferentialAction.Cascade);
                });

            // Seeds 45 rows with explicit Ids: 发明 years 1–20, 实用新型 years 1–10 and 外观设计 years 1–15.
            // In every row, 减70 is 30% of 价格 and 减85 is 15%, for example 4000 → 1200 → 600. The
            // views price a year by multiplying 价格 by tblValidAnnuityYear.费减, not by reading 减70
            // or 减85.
            migrationBuilder.InsertData(
                table: "tblCnPatentAnnuityPrice",
                columns: new[] { "Id", "专利类型", "价格", "减70", "减85", "年度" },
                values: new object[,]
                {
                    { 1, "发明", 900m, 270.0m, 135.0m, 1 },
                    { 2, "发明", 900m, 270.0m, 135.0m, 2 },
                    { 3, "发明", 900m, 270.0m, 135.0m, 3 },
                    { 4, "发明", 1200m, 360.0m, 180.0m, 4 },
                    { 5, "发明", 1200m, 360.0m, 180.0m, 5 },
                    { 6, "发明", 1200m, 360.0m, 180.0m, 6 },
                    { 7, "发明", 2000m, 600.0m, 300.0m, 7 },
                    { 8, "发明", 2000m, 600.0m, 300.0m, 8 },
                    { 9, "发明", 2000m, 600.0m, 300.0m, 9 },
                    { 10, "发明", 4000m, 1200.0m, 600.0m, 10 },
                    { 11, "发明", 4000m, 1200.0m, 600.0m, 11 },
                    { 12, "发明", 4000m, 1200.0m, 600.0m, 12 },
                    { 13, "发明", 6000m, 1800.0m, 900.0m, 13 },
                    { 14, "发明", 6000m, 1800.0m, 900.0m, 14 },
                    { 15, "发明", 6000m, 1800.0m, 900.0m, 15 },
                    { 16, "发明", 8000m, 2400.0m, 1200.0m, 16 },
                    { 17, "发明", 8000m, 2400.0m, 1200.0m, 17 },
                    { 18, "发明", 8000m, 2400.0m, 1200.0m, 18 },
                    { 19, "发明", 8000m, 2400.0m, 1200.0m, 19 },
                    { 20, "发明", 8000m, 2400.0m, 1200.0m, 20 },
                    { 21, "实用新型", 600m, 180.0m, 90.0m, 1 },
                    { 22, "实用新型", 600m, 180.0m, 90.0m, 2 },
                    { 23, "实用新型", 600m, 180.0m, 90.0m, 3 },
                    { 24, "实用新型", 900m, 270.0m, 135.0m, 4 },
                    { 25, "实用新型", 900m, 270.0m, 135.0m, 5 },
                    { 26, "实用新型", 1200m, 360.0m, 180.0m, 6 },
                    { 27, "实用新型", 1200m, 360.0m, 180.0m, 7 },
                    { 28, "实用新型", 1200m, 360.0m, 180.0m, 8 },
                    { 29, "实用新型", 2000m, 600.0m, 300.0m, 9 },
                    { 30, "实用新型", 2000m, 600.0m, 300.0m, 10 },
                    { 31, "外观设计", 600m, 180.0m, 90.0m, 1 },
                    { 32, "外观设计", 600m, 180.0m, 90.0m, 2 },
                    { 33, "外观设计", 600m, 180.0m, 90.0m, 3 },
                    { 34, "外观设计", 900m, 270.0m, 135.0m, 4 },
                    { 35, "外观设计", 900m, 270.0m, 135.0m, 5 },
                    { 36, "外观设计", 1200m, 360.0m, 180.0m, 6 },
                    { 37, "外观设计", 1200m, 360.0m, 180.0m, 7 },
                    { 38, "外观设计", 1200m, 360.0m, 180.0m, 8 },
                    { 39, "外观设计", 2000m, 600.0m, 300.0m, 9 },
                    { 40, "外观设计", 2000m, 600.0m, 300.0m, 10 },
                    { 41, "外观设计", 3000m, 900.0m, 450.0m, 11 },
                    { 42, "外观设计", 3000m, 900.0m, 450.0m, 12 },
                    { 43, "外观设计", 3000m, 900.0m, 450.0m, 13 },
                    { 44, "外观设计", 3000m, 900.0m, 450.0m, 14 },
                    { 45, "外观设计", 3000m, 900.0m, 450.0m, 15 }
                });

            // Supports lookups and ranges by payment date.
            migrationBuilder.CreateIndex(
                name: "IX_缴费日期",
                table: "tblAnnuityReceipt",
                column: "缴费日期");

            // Indexes the foreign-key column used to find a patent's receipts.
            migrationBuilder.CreateIndex(
                name: "IX_收据申请号",
                table: "tblAnnuityReceipt",
                column: "申请号");

            // Created after the seed insert, so duplicate seed rows would make this step fail.
            // Each (年度, 专利类型) pair occurs only once in the seed data.
            migrationBuilder.CreateIndex(
                name: "UQ_年度专利类型",
                table: "tblCnPatentAnnuityPrice",
                columns: new[] { "年度", "专利类型" },
                unique: true);

            // Matches the correlated MAX(变更次序) lookup per 申请号 in vwUnpaidAnnuity.
            migrationBuilder.CreateIndex(
                name: "IX_申请号变更",
                table: "tblCnPatentApplicant",
                columns: new[] { "申请号", "变更次序" });

            // Within one patent and one change round, each 申请人序号 can appear only once.
            migrationBuilder.CreateIndex(
                name: "UQ_申请人唯一",
                table: "tblCnPatentApplicant",
                columns: new[] { "申请号", "变更次序", "申请人序号" },
                unique: true);

            // vwAllAnnuityDue filters on 案件状态 = 专利权维持.
            migrationBuilder.CreateIndex(
                name: "IX_案件状态",
                table: "tblCnPatentBibliography",
                column: "案件状态");

            // Indexes the filing date that every due-year expression is computed from.
            migrationBuilder.CreateIndex(
                name: "IX_申请日",
                table: "tblCnPatentBibliography",
                column: "申请日");

            // Supports lookups of customers by name.
            migrationBuilder.CreateIndex(
                name: "IX_客户名称",
                table: "tblCustomer",
                column: "名称");

            // Not unique, so two customers may share a credit code, and many may have NULL.
            migrationBuilder.CreateIndex(
                name: "IX_客户信用代码",
                table: "tblCustomer",
                column: "统一社会信用代码");

            // Not unique; supports lookups of an order by its transaction number.
            migrationBuilder.CreateIndex(
                name: "IX_订单交易号",
                table: "tblPaymentOrder",
                column: "订单交易号");

            // Supports filtering and sorting orders by creation time.
            migrationBuilder.CreateIndex(
                name: "IX_订单生成时间",
                table: "tblPaymentOrder",
                column: "订单生成时间");

            // Supports filtering orders by the result values allowed in CK_订单支付结果.
            migrationBuilder.CreateIndex(
                name: "IX_支付结果",
                table: "tblPaymentOrder",
                column: "支付结果");

            // Indexes the foreign key to the parent order. UQ_订单序号 below also starts with this
            // column.
            migrationBuilder.CreateIndex(
                name: "IX_明细订单号",
                table: "tblPaymentOrderDetail",
                column: "上级缴费订单号");

            // Indexes the foreign key to the patent, which is checked on every bibliography delete
            // under Restrict.
            migrationBuilder.CreateIndex(
                name: "IX_明细申请号",
                table: "tblPaymentOrderDetail",
                column: "申请号");

            // No order can have two lines with the same 序号.
            migrationBuilder.CreateIndex(
                name: "UQ_订单序号",
                table: "tblPaymentOrderDetail",
                columns: new[] { "上级缴费订单号", "序号" },
                unique: true);

            // Supports the join on 票据号码 in vwPaidAnnuityYears and the cascade from
            // tblAnnuityReceipt.
            migrationBuilder.CreateIndex(
                name: "IX_明细票据",
                table: "tblReceiptDetails",
                column: "票据号码");

            // Reads an annuity year from receipt lines whose 项目名称 contains 年费, 第 and 年. It takes
            // the digits after the first '第' that is followed by a digit, up to the next '年' or
            // '-'. For example, N'第12年年费' gives a 3 from PATINDEX, length 2, and 12, while
            // N'第3-5年年费' gives 3 only. If anything other than digits sits before that stop
            // character, the CAST to int raises an error for the whole query. DISTINCT keeps rows
            // from different receipts, so one year can appear more than once.
            migrationBuilder.Sql(@"
                CREATE VIEW vwPaidAnnuityYears AS
                SELECT DISTINCT 
                    ar.申请号,
                    CAST(SUBSTRING(
                        rd.项目名称,
                        PATINDEX(N'%第[0-9]%', rd.项目名称) + 1,
                        PATINDEX(N'%[年-]%', SUBSTRING(rd.项目名称, PATINDEX(N'%第[0-9]%', rd.项目名称) + 1, LEN(rd.项目名称))) - 1
                    ) AS int) AS 年度,
                    ar.缴费日期,
                    ar.票据号码,
                    rd.金额 AS 缴费金额
                FROM tblAnnuityReceipt ar
                INNER JOIN tblReceiptDetails rd ON ar.票据号码 = rd.票据号码
                WHERE rd.项目名称 LIKE N'%年费%'
                    AND rd.项目名称 LIKE N'%第%'
                    AND rd.项目名称 LIKE N'%年%'
            ");

            // Each repeated CASE computes one anchor. Take T as one month from now, move 申请日 to
            // T's year, and step back a year if the result is after T. This gives the latest
            // filing anniversary on or before T. 年度 is the calendar-year difference plus one:
            // filed in year Y with the anchor in Y+5 gives 6, and 到期日 equals the anchor. 年费 is 价格
            // × vay.费减 while 年度 < 首年年费年度 + 10, otherwise 价格. With 首年年费年度 3 and 费减 0.85, year 12
            // costs 900 × 0.85 = 765.00. A row also needs 年度 above 首年年费年度, within 末年年费年度 and the
            // 接管 range, and an anchor between six months ago and one month ahead.
            migrationBuilder.Sql(@"
                CREATE VIEW vwAllAnnuityDue AS
                SELECT 
                    p.申请号,
                    p.申请日,
                    DATEDIFF(YEAR, p.申请日,
                        CASE 
                            WHEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日) > DATEADD(MONTH, 1, GETDATE())
                            THEN DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - 1 - YEAR(p.申请日), p.申请日)
                            ELSE DATEADD(YEAR, YEAR(DATEADD(MONTH, 1, GETDATE())) - YEAR(p.申请日), p.申请日)
                        END
                    ) + 1 AS 年度,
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

            // Keeps due rows with no paid row for the same 申请号 and 年度, via the LEFT JOIN and
            // paid.申请号 IS NULL. It also requires an applicant in that patent's highest 变更次序 with
            // 是否监管 = 1, and repeats the row once per such applicant. 滞纳金 passes through unchanged.
            // Once the anchor has passed, it is (months since the anchor, plus one if today's
            // day-of-month is later, minus one) × 0.05 × 价格, floored at 0. For example, anchor on
            // day 10 and today on day 20, two month boundaries later, gives 2 × 0.05 × 900 =
            // 90.00.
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
            // Views are dropped before the tables so no view is left referring to a dropped table.
            // vwUnpaidAnnuity goes first because it selects from the other two views.
            migrationBuilder.Sql("DROP VIEW IF EXISTS vwUnpaidAnnuity;");
            migrationBuilder.Sql("DROP VIEW IF EXISTS vwAllAnnuityDue;");
            migrationBuilder.Sql("DROP VIEW IF EXISTS vwPaidAnnuityYears;");

            // Nothing references the price table, so it can be dropped at any point.
            migrationBuilder.DropTable(
                name: "tblCnPatentAnnuityPrice");

            // Must go before tblCnPatentBibliography, which it references by foreign key.
            migrationBuilder.DropTable(
                name: "tblCnPatentApplicant");

            migrationBuilder.DropTable(
                name: "tblCustomer");

            // Dropped before tblPaymentOrder, which is its parent through 上级缴费订单号.
            migrationBuilder.DropTable(
                name: "tblPaymentOrderDetail");

            // Dropped before tblAnnuityReceipt, which its 票据号码 foreign key references.
            migrationBuilder.DropTable(
                name: "tblReceiptDetails");

            // Its 申请号 foreign key requires it to go before the bibliography table.
            migrationBuilder.DropTable(
                name: "tblValidAnnuityYear");

            // Safe to drop only now, after its detail lines are gone.
            migrationBuilder.DropTable(
                name: "tblPaymentOrder");

            // Dropped after its detail lines and before the bibliography table it references.
            migrationBuilder.DropTable(
                name: "tblAnnuityReceipt");

            // Dropped last, because four of the tables above held foreign keys to it.
            migrationBuilder.DropTable(
                name: "tblCnPatentBibliography");
        }
    }
}
