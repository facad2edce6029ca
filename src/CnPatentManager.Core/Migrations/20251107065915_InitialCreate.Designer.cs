using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CnPatentManager.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "8.0.11")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            modelBuilder.Entity("CnPatentManager.Models.AnnuityReceipt", b =>
                {
                    b.Property<string>("票据号码")
                        .HasMaxLength(50)
                        .HasColumnType("nvarchar(50)");

                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<string>("交款人")
                        .HasMaxLength(200)
                        .HasColumnType("nvarchar(200)");

                    b.Property<string>("交款人统一社会信用代码")
                        .HasMaxLength(18)
                        .HasColumnType("nvarchar(18)");

                    b.Property<DateTime>("创建时间")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("datetime")
                        .HasDefaultValueSql("GETDATE()");

                    b.Property<string>("备注")
                        .HasMaxLength(500)
                        .HasColumnType("nvarchar(500)");

                    b.Property<DateTime?>("开票日期")
                        .HasColumnType("date");

                    b.Property<decimal>("总金额")
                        .HasColumnType("decimal(10,2)");

                    b.Property<string>("校验码")
                        .HasMaxLength(50)
                        .HasColumnType("nvarchar(50)");

                    b.Property<string>("申请号")
                        .IsRequired()
                        .HasMaxLength(13)
                        .HasColumnType("nvarchar(13)");

                    b.Property<string>("票据代码")
                        .HasMaxLength(50)
                        .HasColumnType("nvarchar(50)");

                    b.Property<string>("缴费方式")
                        .HasMaxLength(50)
                        .HasColumnType("nvarchar(50)");

                    b.Property<DateTime>("缴费日期")
                        .HasColumnType("date");

                    b.Property<string>("订单号")
                        .HasMaxLength(100)
                        .HasColumnType("nvarchar(100)");

                    b.HasKey("票据号码");

                    b.HasIndex("申请号")
                        .HasDatabaseName("IX_收据申请号");

                    b.HasIndex("缴费日期")
                        .HasDatabaseName("IX_缴费日期");

                    b.ToTable("tblAnnuityReceipt", t =>
                        {
                            t.HasCheckConstraint("CK_信用代码", "交款人统一社会信用代码 IS NULL OR LEN(交款人统一社会信用代码) = 18");

                            t.HasCheckConstraint("CK_总金额", "总金额 >= 0");

                            t.HasCheckConstraint("CK_缴费方式", "缴费方式 IS NULL OR 缴费方式 IN (N'网上缴费', N'银行转账', N'现金', N'支票', N'其他')");
                        });
                });

            modelBuilder.Entity("CnPatentManager.Models.CnPatentAnnuityPrice", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<string>("专利类型")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("nvarchar(20)");

                    b.Property<decimal>("价格")
                        .HasColumnType("decimal(10,2)");

                    b.Property<decimal>("减70")
                        .HasColumnType("decimal(10,2)");

                    b.Property<decimal>("减85")
                        .HasColumnType("decimal(10,2)");

                    b.Property<int>("年度")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("年度", "专利类型")
                        .IsUnique()
                        .HasDatabaseName("UQ_年度专利类型");

                    b.ToTable("tblCnPatentAnnuityPrice", t =>
                        {
                            t.HasCheckConstraint("CK_价格", "价格 > 0");

                            t.HasCheckConstraint("CK_价格专利类型", "专利类型 IN (N'发明', N'实用新型', N'外观设计')");

                            t.HasCheckConstraint("CK_价格年度", "年度 BETWEEN 1 AND 20");

                            t.HasCheckConstraint("CK_减70价格", "减70 > 0 AND 减70 < 价格");

                            t.HasCheckConstraint("CK_减85价格", "减85 > 0 AND 减85 < 减70");
                        });

                    b.HasData(
                        new { Id = 1, 专利类型 = "发明", 价格 = 900m, 减70 = 270.0m, 减85 = 135.00m, 年度 = 1 },
                        new { Id = 2, 专利类型 = "发明", 价格 = 900m, 减70 = 270.0m, 减85 = 135.00m, 年度 = 2 },
                        new { Id = 3, 专利类型 = "发明", 价格 = 900m, 减70 = 270.0m, 减85 = 135.00m, 年度 = 3 },
                        new { Id = 4, 专利类型 = "发明", 价格 = 1200m, 减70 = 360.0m, 减85 = 180.00m, 年度 = 4 },
                        new { Id = 5, 专利类型 = "发明", 价格 = 1200m, 减70 = 360.0m, 减85 = 180.00m, 年度 = 5 },
                        new { Id = 6, 专利类型 = "发明", 价格 = 1200m, 减70 = 360.0m, 减85 = 180.00m, 年度 = 6 },
                        new { Id = 7, 专利类型 = "发明", 价格 = 2000m, 减70 = 600.0m, 减85 = 300.00m, 年度 = 7 },
                        new { Id = 8, 专利类型 = "发明", 价格 = 2000m, 减70 = 600.0m, 减85 = 300.00m, 年度 = 8 },
                        new { Id = 9, 专利类型 = "发明", 价格 = 2000m, 减70 = 600.0m, 减85 = 300.00m, 年度 = 9 },
                        new { Id = 10, 专利类型 = "发明", 价格 = 4000m, 减70 = 1200.0m, 减85 = 600.00m, 年度 = 10 },
                        new { Id = 11, 专利类型 = "发明", 价格 = 4000m, 减70 = 1200.0m, 减85 = 600.00m, 年度 = 11 },
                        new { Id = 12, 专利类型 = "发明", 价格 = 4000m, 减70 = 1200.0m, 减85 = 600.00m, 年度 = 12 },
                        new { Id = 13, 专利类型 = "发明", 价格 = 6000m, 减70 = 1800.0m, 减85 = 900.00m, 年度 = 13 },
                        new { Id = 14, 专利类型 = "发明", 价格 = 6000m, 减70 = 1800.0m, 减85 = 900.00m, 年度 = 14 },
                        new { Id = 15, 专利类型 = "发明", 价格 = 6000m, 减70 = 1800.0m, 减85 = 900.00m, 年度 = 15 },
                        new { Id = 16, 专利类型 = "发明", 价格 = 8000m, 减70 = 2400.0m, 减85 = 1200.00m, 年度 = 16 },
                        new { Id = 17, 专利类型 = "发明", 价格 = 8000m, 减70 = 2400.0m, 减85 = 1200.00m, 年度 = 17 },
                        new { Id = 18, 专利类型 = "发明", 价格 = 8000m, 减70 = 2400.0m, 减85 = 1200.00m, 年度 = 18 },
                        new { Id = 19, 专利类型 = "发明", 价格 = 8000m, 减70 = 2400.0m, 减85 = 1200.00m, 年度 = 19 },
                        new { Id = 20, 专利类型 = "发明", 价格 = 8000m, 减70 = 2400.0m, 减85 = 1200.00m, 年度 = 20 },
                        new { Id = 21, 专利类型 = "实用新型", 价格 = 600m, 减70 = 180.0m, 减85 = 90.00m, 年度 = 1 },
                        new { Id = 22, 专利类型 = "实用新型", 价格 = 600m, 减70 = 180.0m, 减85 = 90.00m, 年度 = 2 },
                        new { Id = 23, 专利类型 = "实用新型", 价格 = 600m, 减70 = 180.0m, 减85 = 90.00m, 年度 = 3 },
                        new { Id = 24, 专利类型 = "实用新型", 价格 = 900m, 减70 = 270.0m, 减85 = 135.00m, 年度 = 4 },
                        new { Id = 25, 专利类型 = "实用新型", 价格 = 900m, 减70 = 270.0m, 减85 = 135.00m, 年度 = 5 },
                        new { Id = 26, 专利类型 = "实用新型", 价格 = 1200m, 减70 = 360.0m, 减85 = 180.00m, 年度 = 6 },
                        new { Id = 27, 专利类型 = "实用新型", 价格 = 1200m, 减70 = 360.0m, 减85 = 180.00m, 年度 = 7 },
                        new { Id = 28, 专利类型 = "实用新型", 价格 = 1200m, 减70 = 360.0m, 减85 = 180.00m, 年度 = 8 },
                        new { Id = 29, 专利类型 = "实用新型", 价格 = 2000m, 减70 = 600.0m, 减85 = 300.00m, 年度 = 9 },
                        new { Id = 30, 专利类型 = "实用新型", 价格 = 2000m, 减70 = 600.0m, 减85 = 300.00m, 年度 = 10 },
                        new { Id = 31, 专利类型 = "外观设计", 价格 = 600m, 减70 = 180.0m, 减85 = 90.00m, 年度 = 1 },
                        new { Id = 32, 专利类型 = "外观设计", 价格 = 600m, 减70 = 180.0m, 减85 = 90.00m, 年度 = 2 },
                        new { Id = 33, 专利类型 = "外观设计", 价格 = 600m, 减70 = 180.0m, 减85 = 90.00m, 年度 = 3 },
                        new { Id = 34, 专利类型 = "外观设计", 价格 = 900m, 减70 = 270.0m, 减85 = 135.00m, 年度 = 4 },
                        new { Id = 35, 专利类型 = "外观设计", 价格 = 900m, 减70 = 270.0m, 减85 = 135.00m, 年度 = 5 },
                        new { Id = 36, 专利类型 = "外观设计", 价格 = 1200m, 减70 = 360.0m, 减85 = 180.00m, 年度 = 6 },
                        new { Id = 37, 专利类型 = "外观设计", 价格 = 1200m, 减70 = 360.0m, 减85 = 180.00m, 年度 = 7 },
                        new { Id = 38, 专利类型 = "外观设计", 价格 = 1200m, 减70 = 360.0m, 减85 = 180.00m, 年度 = 8 },
                        new { Id = 39, 专利类型 = "外观设计", 价格 = 2000m, 减70 = 600.0m, 减85 = 300.00m, 年度 = 9 },
                        new { Id = 40, 专利类型 = "外观设计", 价格 = 2000m, 减70 = 600.0m, 减85 = 300.00m, 年度 = 10 },
                        new { Id = 41, 专利类型 = "外观设计", 价格 = 3000m, 减70 = 900.0m, 减85 = 450.00m, 年度 = 11 },
                        new { Id = 42, 专利类型 = "外观设计", 价格 = 3000m, 减70 = 900.0m, 减85 = 450.00m, 年度 = 12 },
                        new { Id = 43, 专利类型 = "外观设计", 价格 = 3000m, 减70 = 900.0m, 减85 = 450.00m, 年度 = 13 },
                        new { Id = 44, 专利类型 = "外观设计", 价格 = 3000m, 减70 = 900.0m, 减85 = 450.00m, 年度 = 14 },
                        new { Id = 45, 专利类型 = "外观设计", 价格 = 3000m, 减70 = 900.0m, 减85 = 450.00m, 年度 = 15 });
                });

            modelBuilder.Entity("CnPatentManager.Models.CnPatentApplicant", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<DateTime>("创建时间")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("datetime")
                        .HasDefaultValueSql("GETDATE()");

                    b.Property<DateTime?>("变更日期")
                        .HasColumnType("date");

                    b.Property<int>("变更次序")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasDefaultValue(0);

                    b.Property<string>("备注")
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("是否监管")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bit")
                        .HasDefaultValue(true);

                    b.Property<string>("申请人")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("nvarchar(200)");

                    b.Property<int>("申请人序号")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasDefaultValue(1);

                    b.Property<string>("申请号")
                        .IsRequired()
                        .HasMaxLength(13)
                        .HasColumnType("nvarchar(13)");

                    b.Property<decimal>("费减")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("decimal(5,2)")
                        .HasDefaultValue(1m);

                    b.HasKey("Id");

                    b.HasIndex("申请号", "变更次序")
                        .HasDatabaseName("IX_申请号变更");

                    b.HasIndex("申请号", "变更次序", "申请人序号")
                        .IsUnique()
                        .HasDatabaseName("UQ_申请人唯一");

                    b.ToTable("tblCnPatentApplicant", t =>
                        {
                            t.HasCheckConstraint("CK_变更次序", "变更次序 >= 0");

                            t.HasCheckConstraint("CK_申请人序号", "申请人序号 > 0");

                            t.HasCheckConstraint("CK_费减", "费减 IN (1, 0.85, 0.7, 0.3, 0.15)");
                        });
                });

            modelBuilder.Entity("CnPatentManager.Models.CnPatentBibliography", b =>
                {
                    b.Property<string>("申请号")
                        .HasMaxLength(13)
                        .HasColumnType("nvarchar(13)");

                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<string>("专利名称")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("专利类型")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasMaxLength(20)
                        .HasColumnType("nvarchar(20)")
                        .HasComputedColumnSql("\r\n                    CASE SUBSTRING(申请号, 5, 1)\r\n                        WHEN '1' THEN N'发明'\r\n                        WHEN '8' THEN N'发明'\r\n                        WHEN '2' THEN N'实用新型'\r\n                        WHEN '9' THEN N'实用新型'\r\n                        WHEN '3' THEN N'外观设计'\r\n                        WHEN '6' THEN N'外观设计'\r\n                    END\r\n                ", true);

                    b.Property<string>("公告号")
                        .HasMaxLength(50)
                        .HasColumnType("nvarchar(50)");

                    b.Property<DateTime?>("公告日")
                        .HasColumnType("date");

                    b.Property<string>("公开号")
                        .HasMaxLength(50)
                        .HasColumnType("nvarchar(50)");

                    b.Property<DateTime?>("公开日")
                        .HasColumnType("date");

                    b.Property<DateTime>("创建时间")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("datetime")
                        .HasDefaultValueSql("GETDATE()");

                    b.Property<string>("备注")
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTime>("更新时间")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("datetime")
                        .HasDefaultValueSql("GETDATE()");

                    b.Property<string>("案件状态")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(20)
                        .HasColumnType("nvarchar(20)")
                        .HasDefaultValue("专利权维持");

                    b.Property<DateTime>("申请日")
                        .HasColumnType("date");

                    b.HasKey("申请号");

                    b.HasIndex("案件状态")
                        .HasDatabaseName("IX_案件状态");

                    b.HasIndex("申请日")
                        .HasDatabaseName("IX_申请日");

                    b.ToTable("tblCnPatentBibliography", t =>
                        {
                            t.HasCheckConstraint("CK_案件状态", "案件状态 IN (N'专利权维持', N'已失效', N'已放弃', N'审查中')");

                            t.HasCheckConstraint("CK_申请号格式", "申请号 LIKE '20[0-9][0-9][123689][0-9][0-9][0-9][0-9][0-9][0-9][0-9]%' AND LEN(申请号) = 13");
                        });
                });

            modelBuilder.Entity("CnPatentManager.Models.Customer", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<string>("Name")
                        .HasMaxLength(200)
                        .HasColumnType("nvarchar(200)");

                    b.Property<DateTime>("创建时间")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("datetime")
                        .HasDefaultValueSql("GETDATE()");

                    b.Property<string>("名称")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("nvarchar(200)");

                    b.Property<string>("地址")
                        .HasMaxLength(500)
                        .HasColumnType("nvarchar(500)");

                    b.Property<string>("备注")
                        .HasMaxLength(500)
                        .HasColumnType("nvarchar(500)");

                    b.Property<string>("开户行")
                        .HasMaxLength(200)
                        .HasColumnType("nvarchar(200)");

                    b.Property<string>("法定代表人")
                        .HasMaxLength(100)
                        .HasColumnType("nvarchar(100)");

                    b.Property<string>("统一社会信用代码")
                        .HasMaxLength(18)
                        .HasColumnType("nvarchar(18)");

                    b.Property<string>("缩写")
                        .HasMaxLength(50)
                        .HasColumnType("nvarchar(50)");

                    b.Property<string>("邮编")
                        .HasMaxLength(10)
                        .HasColumnType("nvarchar(10)");

                    b.Property<string>("银行账号")
                        .HasMaxLength(50)
                        .HasColumnType("nvarchar(50)");

                    b.HasKey("Id");

                    b.HasIndex("名称")
                        .HasDatabaseName("IX_客户名称");

                    b.HasIndex("统一社会信用代码")
                        .HasDatabaseName("IX_客户信用代码");

                    b.ToTable("tblCustomer", t =>
                        {
                            t.HasCheckConstraint("CK_客户信用代码", "统一社会信用代码 IS NULL OR LEN(统一社会信用代码) = 18");

                            t.HasCheckConstraint("CK_客户邮编", "邮编 IS NULL OR LEN(邮编) = 6");
                        });
                });

            modelBuilder.Entity("CnPatentManager.Models.PaymentOrder", b =>
                {
                    b.Property<string>("订单号")
                        .HasMaxLength(100)
                        .HasColumnType("nvarchar(100)");

                    b.Property<int>("Id")
                        .HasColumnType("int");

                    b.Property<string>("备注")
                        .HasMaxLength(500)
                        .HasColumnType("nvarchar(500)");

                    b.Property<string>("手机号")
                        .HasMaxLength(20)
                        .HasColumnType("nvarchar(20)");

                    b.Property<string>("支付方式")
                        .HasMaxLength(50)
                        .HasColumnType("nvarchar(50)");

                    b.Property<DateTime?>("支付时间")
                        .HasColumnType("datetime");

                    b.Property<string>("支付结果")
                        .HasMaxLength(50)
                        .HasColumnType("nvarchar(50)");

                    b.Property<string>("用户类型")
                        .HasMaxLength(50)
                        .HasColumnType("nvarchar(50)");

                    b.Property<string>("缴费人")
                        .HasMaxLength(200)
                        .HasColumnType("nvarchar(200)");

                    b.Property<string>("缴费地区")
                        .HasMaxLength(100)
                        .HasColumnType("nvarchar(100)");

                    b.Property<decimal>("缴费金额")
                        .HasColumnType("decimal(10,2)");

                    b.Property<string>("订单交易号")
                        .HasMaxLength(100)
                        .HasColumnType("nvarchar(100)");

                    b.Property<DateTime>("订单生成时间")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("datetime")
                        .HasDefaultValueSql("GETDATE()");

                    b.Property<string>("邮箱")
                        .HasMaxLength(100)
                        .HasColumnType("nvarchar(100)");

                    b.HasKey("订单号");

                    b.HasIndex("支付结果")
                        .HasDatabaseName("IX_支付结果");

                    b.HasIndex("订单交易号")
                        .HasDatabaseName("IX_订单交易号");

                    b.HasIndex("订单生成时间")
                        .HasDatabaseName("IX_订单生成时间");

                    b.ToTable("tblPaymentOrder", t =>
                        {
                            t.HasCheckConstraint("CK_订单手机号", "手机号 IS NULL OR LEN(手机号) >= 11");

                            t.HasCheckConstraint("CK_订单支付结果", "支付结果 IS NULL OR 支付结果 IN (N'成功', N'失败', N'处理中', N'已取消')");

                            t.HasCheckConstraint("CK_订单缴费金额", "缴费金额 >= 0");
                        });
                });

            modelBuilder.Entity("CnPatentManager.Models.PaymentOrderDetail", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<string>("上级缴费订单号")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("nvarchar(100)");

                    b.Property<int>("序号")
                        .HasColumnType("int");

                    b.Property<string>("申请号")
                        .IsRequired()
                        .HasMaxLength(13)
                        .HasColumnType("nvarchar(13)");

                    b.Property<string>("票据指头")
                        .HasMaxLength(100)
                        .HasColumnType("nvarchar(100)");

                    b.Property<string>("统一社会信用代码")
                        .HasMaxLength(18)
                        .HasColumnType("nvarchar(18)");

                    b.Property<string>("费用种类")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("nvarchar(100)");

                    b.Property<decimal>("费用金额")
                        .HasColumnType("decimal(10,2)");

                    b.HasKey("Id");

                    b.HasIndex("上级缴费订单号")
                        .HasDatabaseName("IX_明细订单号");

                    b.HasIndex("申请号")
                        .HasDatabaseName("IX_明细申请号");

                    b.HasIndex("上级缴费订单号", "序号")
                        .IsUnique()
                        .HasDatabaseName("UQ_订单序号");

                    b.ToTable("tblPaymentOrderDetail", t =>
                        {
                            t.HasCheckConstraint("CK_明细序号", "序号 > 0");

                            t.HasCheckConstraint("CK_明细统一社会信用代码", "统一社会信用代码 IS NULL OR LEN(统一社会信用代码) = 18");

                            t.HasCheckConstraint("CK_明细费用金额", "费用金额 >= 0");
                        });
                });

            modelBuilder.Entity("CnPatentManager.Models.ReceiptDetail", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<decimal>("单价")
                        .HasColumnType("decimal(10,2)");

                    b.Property<int>("数量")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasDefaultValue(1);

                    b.Property<string>("票据号码")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("nvarchar(50)");

                    b.Property<decimal>("金额")
                        .HasColumnType("decimal(10,2)");

                    b.Property<string>("项目名称")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("nvarchar(200)");

                    b.Property<string>("项目编码")
                        .HasMaxLength(50)
                        .HasColumnType("nvarchar(50)");

                    b.HasKey("Id");

                    b.HasIndex("票据号码")
                        .HasDatabaseName("IX_明细票据");

                    b.ToTable("tblReceiptDetails", t =>
                        {
                            t.HasCheckConstraint("CK_单价", "单价 >= 0");

                            t.HasCheckConstraint("CK_数量", "数量 > 0");

                            t.HasCheckConstraint("CK_明细金额", "金额 >= 0");

                            t.HasCheckConstraint("CK_金额计算", "ABS(金额 - 数量 * 单价) < 0.01");
                        });
                });

            modelBuilder.Entity("CnPatentManager.Models.ValidAnnuityYear", b =>
                {
                    b.Property<string>("申请号")
                        .HasMaxLength(13)
                        .HasColumnType("nvarchar(13)");

                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<string>("备注")
                        .HasMaxLength(500)
                        .HasColumnType("nvarchar(500)");

                    b.Property<int>("接管末年")
                        .HasColumnType("int");

                    b.Property<int>("接管首年")
                        .HasColumnType("int");

                    b.Property<int>("末年年费年度")
                        .HasColumnType("int");

                    b.Property<decimal>("费减")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("decimal(5,2)")
                        .HasDefaultValue(1m);

                    b.Property<int>("首年年费年度")
                        .HasColumnType("int");

                    b.HasKey("申请号");

                    b.ToTable("tblValidAnnuityYear", t =>
                        {
                            t.HasCheckConstraint("CK_年度范围", "末年年费年度 >= 首年年费年度");

                            t.HasCheckConstraint("CK_接管与年费关系", "接管首年 IS NULL OR 接管首年 >= 首年年费年度");

                            t.HasCheckConstraint("CK_接管末年", "接管末年 IS NULL OR (接管末年 BETWEEN 1 AND 20)");

                            t.HasCheckConstraint("CK_接管末年与年费关系", "接管末年 IS NULL OR 接管末年 <= 末年年费年度");

                            t.HasCheckConstraint("CK_接管范围", "接管末年 IS NULL OR 接管首年 IS NULL OR 接管末年 >= 接管首年");

                            t.HasCheckConstraint("CK_接管首年", "接管首年 IS NULL OR (接管首年 BETWEEN 1 AND 20)");

                            t.HasCheckConstraint("CK_末年年费年度", "末年年费年度 BETWEEN 1 AND 20");

                            t.HasCheckConstraint("CK_首年年费年度", "首年年费年度 BETWEEN 1 AND 20");
                        });
                });

            modelBuilder.Entity("CnPatentManager.Models.VwAllAnnuityDue", b =>
                {
                    b.Property<string>("专利类型")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTime>("到期日")
                        .HasColumnType("datetime2");

                    b.Property<int>("年度")
                        .HasColumnType("int");

                    b.Property<decimal>("年费")
                        .HasColumnType("decimal(10,2)");

                    b.Property<decimal>("滞纳金")
                        .HasColumnType("decimal(10,2)");

                    b.Property<string>("申请号")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTime>("申请日")
                        .HasColumnType("datetime2");

                    b.ToTable((string)null);

                    b.ToView("vwAllAnnuityDue", (string)null);
                });

            modelBuilder.Entity("CnPatentManager.Models.VwUnpaidAnnuity", b =>
                {
                    b.Property<DateTime>("到期日")
                        .HasColumnType("datetime2");

                    b.Property<int>("年度")
                        .HasColumnType("int");

                    b.Property<decimal>("年费")
                        .HasColumnType("decimal(10,2)");

                    b.Property<decimal>("滞纳金")
                        .HasColumnType("decimal(10,2)");

                    b.Property<string>("申请号")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTime>("申请日")
                        .HasColumnType("datetime2");

                    b.ToTable((string)null);

                    b.ToView("vwUnpaidAnnuity", (string)null);
                });

            modelBuilder.Entity("CnPatentManager.Models.AnnuityReceipt", b =>
                {
                    b.HasOne("CnPatentManager.Models.CnPatentBibliography", "专利")
                        .WithMany("收据列表")
                        .HasForeignKey("申请号")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("专利");
                });

            modelBuilder.Entity("CnPatentManager.Models.CnPatentApplicant", b =>
                {
                    b.HasOne("CnPatentManager.Models.CnPatentBibliography", "专利")
                        .WithMany("申请人列表")
                        .HasForeignKey("申请号")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("专利");
                });

            modelBuilder.Entity("CnPatentManager.Models.PaymentOrderDetail", b =>
                {
                    b.HasOne("CnPatentManager.Models.PaymentOrder", "订单")
                        .WithMany("订单明细列表")
                        .HasForeignKey("上级缴费订单号")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("CnPatentManager.Models.CnPatentBibliography", "专利")
                        .WithMany()
                        .HasForeignKey("申请号")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("专利");

                    b.Navigation("订单");
                });

            modelBuilder.Entity("CnPatentManager.Models.ReceiptDetail", b =>
                {
                    b.HasOne("CnPatentManager.Models.AnnuityReceipt", "收据")
                        .WithMany("明细列表")
                        .HasForeignKey("票据号码")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("收据");
                });

            modelBuilder.Entity("CnPatentManager.Models.ValidAnnuityYear", b =>
                {
                    b.HasOne("CnPatentManager.Models.CnPatentBibliography", "专利")
                        .WithOne("有效年费年度")
                        .HasForeignKey("CnPatentManager.Models.ValidAnnuityYear", "申请号")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("专利");
                });

            modelBuilder.Entity("CnPatentManager.Models.AnnuityReceipt", b =>
                {
                    b.Navigation("明细列表");
                });

            modelBuilder.Entity("CnPatentManager.Models.CnPatentBibliography", b =>
                {
                    b.Navigation("收据列表");

                    b.Navigation("有效年费年度");

                    b.Navigation("申请人列表");
                });

            modelBuilder.Entity("CnPatentManager.Models.PaymentOrder", b =>
                {
                    b.Navigation("订单明细列表");
                });
        }
    }
}
