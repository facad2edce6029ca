/*
 * Builds the Entity Framework Core model for a patent case and annuity-fee database. The context
 * exposes one set per table or view. OnModelCreating maps each entity to its SQL Server table or
 * view, with column sizes, defaults, check constraints, indexes and relationships. Most
 * patent-related tables point at the bibliography row through 申请号, which is that row's primary
 * key. Receipts, payment orders, office notices and status rows are linked through their own
 * natural keys instead of surrogate Ids. Two sets of reference rows are seeded through HasData:
 * the case status list, with fixed IDs and sort codes, and the annuity price table built by
 * SeedAnnuityPriceData. The view-mapped entities are keyless, so they can only be queried.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using CnPatentManager.Models;

namespace CnPatentManager.Data
{
    /// <summary>
    /// 专利数据库上下文
    /// </summary>
    public class PatentDbContext : DbContext
    {
        /// <summary>
        /// The options carry the database provider and connection. The model below uses SQL Server
        /// syntax such as GETDATE(), N'' string literals, nvarchar(max) and filtered indexes, so it
        /// expects the SQL Server provider.
        /// </summary>
        public PatentDbContext(DbContextOptions<PatentDbContext> options) : base(options)
        {
        }

        /// <summary>
        /// 专利著录项表
        /// </summary>
        public DbSet<CnPatentBibliography> 专利著录项 { get; set; }

        /// <summary>
        /// 申请人表
        /// </summary>
        public DbSet<CnPatentApplicant> 申请人 { get; set; }

        /// <summary>
        /// 年度计划表
        /// </summary>
        public DbSet<AnnuityYearPlan> 年度计划 { get; set; }

        /// <summary>
        /// 年费收据表
        /// </summary>
        public DbSet<AnnuityReceipt> 年费收据 { get; set; }

        /// <summary>
        /// 收据明细表
        /// </summary>
        public DbSet<ReceiptDetail> 收据明细 { get; set; }

        /// <summary>
        /// 年费价格表
        /// </summary>
        public DbSet<CnPatentAnnuityPrice> 年费价格 { get; set; }

        /// <summary>
        /// 缴费订单表
        /// </summary>
        public DbSet<PaymentOrder> 缴费订单 { get; set; }

        /// <summary>
        /// 缴费订单明细表
        /// </summary>
        public DbSet<PaymentOrderDetail> 缴费订单明细 { get; set; }

        /// <summary>
        /// 权利人表
        /// </summary>
        public DbSet<RightsHolder> 权利人 { get; set; }

        /// <summary>
        /// 权利人联系人表
        /// </summary>
        public DbSet<RightsHolderContact> 权利人联系人 { get; set; }

        /// <summary>
        /// 案件状态与排序码表
        /// </summary>
        public DbSet<PatentStatusAndSortCode> 案件状态与排序码 { get; set; }

        /// <summary>
        /// 发明人表
        /// </summary>
        public DbSet<CnPatentInventor> 发明人 { get; set; }

        /// <summary>
        /// 代理机构主数据表
        /// </summary>
        public DbSet<CnAgency> 代理机构主数据 { get; set; }

        /// <summary>
        /// 代理师主数据表
        /// </summary>
        public DbSet<CnAgencyAgent> 代理师主数据 { get; set; }

        /// <summary>
        /// 代理机构变更表
        /// </summary>
        public DbSet<CnPatentAgencyChange> 代理机构变更 { get; set; }

        /// <summary>
        /// 代理师变更表
        /// </summary>
        public DbSet<CnPatentAgencyChangeAgent> 代理师变更 { get; set; }

        /// <summary>
        /// PCT记录表
        /// </summary>
        public DbSet<CnPatentPct> PCT记录 { get; set; }

        /// <summary>
        /// 分案记录表
        /// </summary>
        public DbSet<CnPatentDivisionalApplication> 分案记录 { get; set; }

        /// <summary>
        /// 身份证号表
        /// </summary>
        public DbSet<ChinaCitizenID> 身份证号 { get; set; }

        /// <summary>
        /// 通知书表
        /// </summary>
        public DbSet<CnPatentOfficeNotice> 通知书 { get; set; }

        /// <summary>
        /// 通知书费用表
        /// </summary>
        public DbSet<CnOfficeNoticeFee> 通知书费用 { get; set; }

        /// <summary>
        /// 通知书费用缴费状态视图
        /// </summary>
        public DbSet<VwOfficeNoticeFeeStatus> 通知书费用缴费状态视图 { get; set; }

        /// <summary>
        /// 所有应缴年费视图（内置超期计算）
        /// </summary>
        public DbSet<VwAllAnnuityDue> 所有应缴年费视图 { get; set; }

        /// <summary>
        /// 已缴费年度视图
        /// </summary>
        public DbSet<VwPaidAnnuityYears> 已缴费年度视图 { get; set; }

        /// <summary>
        /// 应缴年费视图
        /// </summary>
        public DbSet<VwUnpaidAnnuity> 应缴年费视图 { get; set; }

        /// <summary>
        /// 收据明细视图
        /// </summary>
        public DbSet<VwReceiptsDetails> 收据明细视图 { get; set; }

        /// <summary>
        /// 缺少收据的缴费记录视图
        /// </summary>
        public DbSet<VwMissingReceipts> 缺少收据的缴费记录视图 { get; set; }

        /// <summary>
        /// 订单已缴年度视图
        /// </summary>
        public DbSet<VwOrderedAnnuityYears> 订单已缴年度视图 { get; set; }

        /// <summary>
        /// 当前专利权利人视图
        /// </summary>
        public DbSet<VwCnPatentCurrentApplicant> 当前专利权利人视图 { get; set; }

        /// <summary>
        /// EF calls this once per context type and caches the resulting model, which migrations
        /// also read. Changes here, including seed rows, reach an existing database only after a
        /// new migration is added and applied.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // 专利著录项配置
            modelBuilder.Entity<CnPatentBibliography>(entity =>
            {
                // This is the central table: 申请人, 年度计划, 收据, 发明人, PCT and 分案 rows all reference it
                // by 申请号.
                entity.ToTable("tblCnPatentBibliography");

                // Using the application number itself as primary key lets every dependent table
                // store and join on 申请号 directly, with no surrogate Id lookup.
                entity.HasKey(e => e.申请号);

                // Id is not the key here. It is only marked as generated by the database on
                // insert, so the application does not supply it, while rows are still found and
                // referenced by 申请号.
                entity.Property(e => e.Id)
                    .ValueGeneratedOnAdd()
                    .IsRequired();

                // The 13-character limit must stay equal to the 申请号 columns in the dependent
                // tables, which are also 13 long, and to the LEN check in CK_申请号格式. Otherwise
                // inserts could pass one side of a foreign key and fail the other.
                entity.Property(e => e.申请号)
                    .HasMaxLength(13)
                    .IsRequired();

                entity.Property(e => e.申请日)
                    .HasColumnType("date")
                    .IsRequired();

                entity.Property(e => e.公开号)
                    .HasMaxLength(50);

                entity.Property(e => e.公开日)
                    .HasColumnType("date");

                entity.Property(e => e.公告号)
                    .HasMaxLength(50);

                entity.Property(e => e.公告日)
                    .HasColumnType("date");

                // Persisted column computed by SQL Server from the fifth character of 申请号. A 1 or
                // 8 there yields 发明, a 2 or 9 yields 实用新型, and a 3 or 6 yields 外观设计. A CASE with
                // no ELSE would give NULL for any other digit, but CK_申请号格式 admits only those six
                // digits in that position. The application cannot write this column; its three
                // possible strings are the same ones CK_价格专利类型 allows in the price table.
                entity.Property(e => e.专利类型)
                    .HasMaxLength(20)
                    .HasComputedColumnSql(@"
                    CASE SUBSTRING(申请号, 5, 1)
                        WHEN '1' THEN N'发明'
                        WHEN '8' THEN N'发明'
                        WHEN '2' THEN N'实用新型'
                        WHEN '9' THEN N'实用新型'
                        WHEN '3' THEN N'外观设计'
                        WHEN '6' THEN N'外观设计'
                    END
                ", stored: true);

                // The default 专利权维持 is the first status seeded into tblPatentStatusAndSortCode,
                // with ID 1. Because of the foreign key configured below, any status written here
                // must exist in that table.
                entity.Property(e => e.案件状态)
                    .HasMaxLength(20)
                    .HasDefaultValue("专利权维持");

                entity.Property(e => e.CpqueryId)
                    .HasMaxLength(200);

                entity.Property(e => e.首年年度)
                    .HasColumnType("int");

                // 是否放弃 defaults to false in the database, and 放弃日期, 失效日 and 逾期日期 are plain dates
                // with no constraint linking them to it.
                entity.Property(e => e.是否放弃)
                    .HasDefaultValue(false);

                entity.Property(e => e.放弃日期)
                    .HasColumnType("date");

                entity.Property(e => e.失效日)
                    .HasColumnType("date");

                entity.Property(e => e.逾期日期)
                    .HasColumnType("date");

                // 摘要 is the only unbounded text column in this table. The other strings are capped
                // so that they can be indexed or compared cheaply.
                entity.Property(e => e.摘要)
                    .HasColumnType("nvarchar(max)");

                entity.Property(e => e.优先权)
                    .HasMaxLength(500);

                entity.Property(e => e.IPC分类号)
                    .HasMaxLength(200);

                // Both timestamps default to GETDATE() on insert only; nothing in this model
                // refreshes 更新时间 when a row is later modified.
                entity.Property(e => e.创建时间)
                    .HasColumnType("datetime")
                    .HasDefaultValueSql("GETDATE()");

                entity.Property(e => e.更新时间)
                    .HasColumnType("datetime")
                    .HasDefaultValueSql("GETDATE()");

                // The LIKE pattern constrains the first twelve characters: the literal 20, two
                // digits, one of the type digits 1, 2, 3, 6, 8 or 9, then seven digits. The
                // trailing % plus LEN = 13 means exactly one more character follows, and the
                // pattern does not restrict what it is.
                entity.HasCheckConstraint("CK_申请号格式",
                    "申请号 LIKE '20[0-9][0-9][123689][0-9][0-9][0-9][0-9][0-9][0-9][0-9]%' AND LEN(申请号) = 13");

                entity.HasIndex(e => e.申请日)
                    .HasDatabaseName("IX_申请日");

                // The status navigation that follows uses 案件状态 as the foreign key to the status
                // table's 案件状态 column rather than to its ID. EF therefore makes that column an
                // alternate key, so status names must be unique. With Restrict, a status row
                // cannot be deleted while any patent still uses it.
                entity.HasIndex(e => e.案件状态)
                    .HasDatabaseName("IX_案件状态");

                // 与排序码表的导航属性
                entity.HasOne(e => e.案件状态码对象)
                    .WithMany()
                    .HasForeignKey(e => e.案件状态)
                    .HasPrincipalKey(s => s.案件状态)
                    .OnDelete(DeleteBehavior.Restrict);
            });

            // 申请人配置
            modelBuilder.Entity<CnPatentApplicant>(entity =>
            {
                // Applicants are stored per change round: each round of an application's applicant
                // list is a separate group of rows distinguished by 变更次序.
                entity.ToTable("tblCnPatentApplicant");

                entity.HasKey(e => e.Id);

                entity.Property(e => e.申请号)
                    .HasMaxLength(13)
                    .IsRequired();

                entity.Property(e => e.申请人)
                    .HasMaxLength(200)
                    .IsRequired();

                // 申请人序号 starts at 1 by default and CK_申请人序号 requires it to be positive; 变更次序
                // starts at 0 and must be non-negative.
                entity.Property(e => e.申请人序号)
                    .HasDefaultValue(1);

                entity.Property(e => e.变更次序)
                    .HasDefaultValue(0);

                entity.Property(e => e.变更日期)
                    .HasColumnType("date");

                // decimal(5,2) holds each allowed reduction factor exactly, for example 0.85 and
                // 0.15. The default of 1 is one of the values admitted by CK_费减.
                entity.Property(e => e.费减)
                    .HasColumnType("decimal(5,2)")
                    .HasDefaultValue(1m);

                entity.Property(e => e.是否监管)
                    .HasDefaultValue(true);

                entity.Property(e => e.是否为缴费人)
                    .HasDefaultValue(false);

                entity.Property(e => e.创建时间)
                    .HasColumnType("datetime")
                    .HasDefaultValueSql("GETDATE()");

                entity.HasCheckConstraint("CK_申请人序号",
                    "申请人序号 > 0");

                entity.HasCheckConstraint("CK_变更次序",
                    "变更次序 >= 0");

                // Only the five listed factors are accepted; a value such as 0.5 is rejected by
                // the database on insert or update.
                entity.HasCheckConstraint("CK_费减",
                    "费减 IN (1, 0.85, 0.7, 0.3, 0.15)");

                // A row is unique per patent, change round and position. For example, two
                // applicants of one patent in round 0 need 申请人序号 1 and 2. A later round reuses 1
                // and 2 with 变更次序 1 without colliding.
                entity.HasIndex(e => new { e.申请号, e.变更次序, e.申请人序号 })
                    .IsUnique()
                    .HasDatabaseName("UQ_申请人唯一");

                // Deleting a bibliography row also deletes all of its applicant rows in every
                // change round.
                entity.HasOne(e => e.专利)
                    .WithMany(p => p.申请人列表)
                    .HasForeignKey(e => e.申请号)
                    .OnDelete(DeleteBehavior.Cascade);

                // This non-unique index and the filtered unique index below cover the same two
                // columns. The filter keeps them from being interchangeable.
                entity.HasIndex(e => new { e.申请号, e.变更次序 })
                    .HasDatabaseName("IX_申请号变更");

                // Only rows with 是否为缴费人 = 1 enter this index. Within one patent and change round,
                // at most one applicant can be flagged as payer, while any number of non-payer
                // rows are allowed.
                entity.HasIndex(e => new { e.申请号, e.变更次序 })
                    .IsUnique()
                    .HasFilter("是否为缴费人 = 1")
                    .HasDatabaseName("UQ_申请号缴费人");
            });

            // 年度计划配置
            modelBuilder.Entity<AnnuityYearPlan>(entity =>
            {
                // One row per patent and annuity year, recording whether that year is due, its
                // payment state and the reduction factor to apply.
                entity.ToTable("tblAnnuityYearPlan");

                entity.HasKey(e => e.Id);

                entity.Property(e => e.Id)
                    .ValueGeneratedOnAdd()
                    .IsRequired();

                entity.Property(e => e.申请号)
                    .HasMaxLength(13)
                    .IsRequired();

                entity.Property(e => e.年度)
                    .IsRequired();

                entity.Property(e => e.是否应缴)
                    .HasDefaultValue(true);

                entity.Property(e => e.缴费状态)
                    .HasMaxLength(10);

                entity.Property(e => e.费减)
                    .HasColumnType("decimal(5,2)")
                    .HasDefaultValue(1m);

                entity.Property(e => e.是否首年)
                    .HasColumnType("bit");

                entity.Property(e => e.备注)
                    .HasMaxLength(500);

                // Years run from 1 to 20, the same range the price table allows, so every planned
                // year can have a matching price row for an invention patent.
                entity.HasCheckConstraint("CK_计划年度",
                    "年度 BETWEEN 1 AND 20");

                // Same five reduction factors as the applicant table, so a factor copied from an
                // applicant row always passes this check.
                entity.HasCheckConstraint("CK_计划费减",
                    "费减 IN (1, 0.85, 0.7, 0.3, 0.15)");

                // A patent can have only one plan row per year; inserting year 5 twice for the
                // same 申请号 fails on UQ_申请号年度.
                entity.HasIndex(e => new { e.申请号, e.年度 })
                    .IsUnique()
                    .HasDatabaseName("UQ_申请号年度");

                // Plan rows are removed together with their patent, unlike receipts and order
                // details, which block deletion.
                entity.HasOne(e => e.专利)
                    .WithMany(p => p.年度计划列表)
                    .HasForeignKey(e => e.申请号)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // 年费收据配置
            modelBuilder.Entity<AnnuityReceipt>(entity =>
            {
                entity.ToTable("tblAnnuityReceipt");

                // The receipt number is the primary key, so the details table references receipts
                // by 票据号码 and not by Id. Id is generated by the database on insert as a non-key
                // column.
                entity.HasKey(e => e.票据号码);

                entity.Property(e => e.Id)
                    .ValueGeneratedOnAdd()
                    .IsRequired();

                entity.Property(e => e.票据号码)
                    .HasMaxLength(50)
                    .IsRequired();

                entity.Property(e => e.票据代码)
                    .HasMaxLength(50)
                    .IsRequired();

                entity.Property(e => e.校验码)
                    .HasMaxLength(50)
                    .IsRequired();

                entity.Property(e => e.缴费日期)
                    .HasColumnType("date")
                    .IsRequired();

                entity.Property(e => e.开票日期)
                    .HasColumnType("date")
                    .IsRequired();

                entity.Property(e => e.申请号)
                    .HasMaxLength(13)
                    .IsRequired();

                entity.Property(e => e.总金额)
                    .HasColumnType("decimal(10,2)")
                    .IsRequired();

                entity.Property(e => e.交款人统一社会信用代码)
                    .HasMaxLength(18);

                entity.Property(e => e.交款人)
                    .HasMaxLength(200)
                    .IsRequired();

                entity.Property(e => e.缴费方式)
                    .HasMaxLength(50)
                    .IsRequired();

                entity.Property(e => e.订单号)
                    .HasMaxLength(100)
                    .IsRequired();

                entity.Property(e => e.备注)
                    .HasMaxLength(500)
                    .IsRequired();

                entity.Property(e => e.创建时间)
                    .HasColumnType("datetime")
                    .HasDefaultValueSql("GETDATE()");

                // 总金额 may be zero but not negative. The check does not compare it with the sum of
                // the receipt's detail lines.
                entity.HasCheckConstraint("CK_总金额", "总金额 >= 0");
                // The payment method must be one of the five listed Chinese values; any other
                // label is rejected by the database.
                entity.HasCheckConstraint("CK_缴费方式",
                    "缴费方式 IS NULL OR 缴费方式 IN (N'网上缴费', N'银行转账', N'现金', N'支票', N'其他')");
                // When present, the payer's unified social credit code must be exactly 18
                // characters, matching the column's length limit.
                entity.HasCheckConstraint("CK_信用代码",
                    "交款人统一社会信用代码 IS NULL OR LEN(交款人统一社会信用代码) = 18");

                // Restrict means a patent that still has receipts cannot be deleted. Its receipts
                // must be removed first, even though applicants and plans would cascade.
                entity.HasOne(e => e.专利)
                    .WithMany(p => p.收据列表)
                    .HasForeignKey(e => e.申请号)
                    .OnDelete(DeleteBehavior.Restrict);

                entity.HasIndex(e => e.申请号)
                    .HasDatabaseName("IX_收据申请号");

                entity.HasIndex(e => e.缴费日期)
                    .HasDatabaseName("IX_缴费日期");
            });

            // 收据明细配置
            modelBuilder.Entity<ReceiptDetail>(entity =>
            {
                // Line items of a receipt, each tied to its parent through 票据号码.
                entity.ToTable("tblReceiptDetails");

                entity.HasKey(e => e.Id);

                entity.Property(e => e.票据号码)
                    .HasMaxLength(50)
                    .IsRequired();

                entity.Property(e => e.项目编码)
                    .HasMaxLength(50);

                entity.Property(e => e.项目名称)
                    .HasMaxLength(200)
                    .IsRequired();

                entity.Property(e => e.数量)
                    .HasDefaultValue(1);

                entity.Property(e => e.单价)
                    .HasColumnType("decimal(10,2)")
                    .IsRequired();

                entity.Property(e => e.金额)
                    .HasColumnType("decimal(10,2)")
                    .IsRequired();

                // Together these checks require a positive quantity, non-negative prices and an
                // amount consistent with them.
                entity.HasCheckConstraint("CK_数量", "数量 > 0");
                entity.HasCheckConstraint("CK_单价", "单价 >= 0");
                entity.HasCheckConstraint("CK_明细金额", "金额 >= 0");
                // The amount must equal quantity times unit price to within one cent. For example,
                // with 数量 2 and 单价 450.00, only 900.00 passes, because decimal(10,2) leaves no
                // room for a value between 899.99 and 900.01 other than 900.00.
                entity.HasCheckConstraint("CK_金额计算",
                    "ABS(金额 - 数量 * 单价) < 0.01");

                // Deleting a receipt deletes its detail lines. Since 票据号码 is the receipt's primary
                // key, no principal key needs configuring.
                entity.HasOne(e => e.收据)
                    .WithMany(r => r.明细列表)
                    .HasForeignKey(e => e.票据号码)
                    .OnDelete(DeleteBehavior.Cascade);

                entity.HasIndex(e => e.票据号码)
                    .HasDatabaseName("IX_明细票据");
            });

            // 年费价格配置
            modelBuilder.Entity<CnPatentAnnuityPrice>(entity =>
            {
                // Reference prices per annuity year and patent type. Rows come from
                // SeedAnnuityPriceData rather than from user input.
                entity.ToTable("tblCnPatentAnnuityPrice");

                entity.HasKey(e => e.Id);

                entity.Property(e => e.年度).IsRequired();

                entity.Property(e => e.专利类型)
                    .HasMaxLength(20)
                    .IsRequired();

                entity.Property(e => e.价格)
                    .HasColumnType("decimal(10,2)")
                    .IsRequired();

                entity.Property(e => e.减70)
                    .HasColumnType("decimal(10,2)")
                    .IsRequired();

                entity.Property(e => e.减85)
                    .HasColumnType("decimal(10,2)")
                    .IsRequired();

                // Price years are bounded to 1–20, like plan years; the seed rows use up to 20 for
                // 发明, 10 for 实用新型 and 15 for 外观设计.
                entity.HasCheckConstraint("CK_价格年度", "年度 BETWEEN 1 AND 20");
                // The allowed types are the same three strings the bibliography's computed 专利类型
                // column can produce.
                entity.HasCheckConstraint("CK_价格专利类型",
                    "专利类型 IN (N'发明', N'实用新型', N'外观设计')");
                entity.HasCheckConstraint("CK_价格", "价格 > 0");
                // These two checks enforce the order 价格 > 减70 > 减85 > 0. For example, 4000, 1200
                // and 600 pass, but equal values in any two columns fail.
                entity.HasCheckConstraint("CK_减70价格", "减70 > 0 AND 减70 < 价格");
                entity.HasCheckConstraint("CK_减85价格", "减85 > 0 AND 减85 < 减70");

                // One price row per year and patent type, so a lookup by both returns at most one
                // price.
                entity.HasIndex(e => new { e.年度, e.专利类型 })
                    .IsUnique()
                    .HasDatabaseName("UQ_年度专利类型");

            });

            // 缴费订单配置
            modelBuilder.Entity<PaymentOrder>(entity =>
            {
                entity.ToTable("tblPaymentOrder");

                // Orders are keyed by 订单号, which receipts also store and order details reference
                // as 上级缴费订单号. Id is only generated on insert.
                entity.HasKey(e => e.订单号);

                entity.Property(e => e.Id)
                    .ValueGeneratedOnAdd()
                    .IsRequired();

                entity.Property(e => e.订单号)
                    .HasMaxLength(100)
                    .IsRequired();

                entity.Property(e => e.订单生成时间)
                    .HasColumnType("datetime")
                    .HasDefaultValueSql("GETDATE()");

                entity.Property(e => e.缴费人)
                    .HasMaxLength(200);

                entity.Property(e => e.收款单位)
                    .HasMaxLength(200);

                entity.Property(e => e.用户类型)
                    .HasMaxLength(50);

                entity.Property(e => e.订单交易号)
                    .HasMaxLength(100);

                entity.Property(e => e.缴费金额)
                    .HasColumnType("decimal(10,2)")
                    .IsRequired();

                entity.Property(e => e.手机号)
                    .HasMaxLength(20);

                entity.Property(e => e.邮箱)
                    .HasMaxLength(100);

                entity.Property(e => e.缴费地区)
                    .HasMaxLength(100);

                entity.Property(e => e.支付方式)
                    .HasMaxLength(50);

                entity.Property(e => e.支付时间)
                    .HasColumnType("datetime");

                entity.Property(e => e.支付结果)
                    .HasMaxLength(50);

                entity.Property(e => e.备注)
                    .HasMaxLength(500);

                // The payment amount may be zero but not negative, and it is not checked against
                // the sum of the order's detail lines.
                entity.HasCheckConstraint("CK_订单缴费金额", "缴费金额 >= 0");
                // A phone number, when given, must be at least 11 characters; longer values up to
                // the 20-character limit are accepted.
                entity.HasCheckConstraint("CK_订单手机号",
                    "手机号 IS NULL OR LEN(手机号) >= 11");
                // The payment result must be one of the five listed Chinese values or NULL;
                // IX_支付结果 below supports filtering orders by it.
                entity.HasCheckConstraint("CK_订单支付结果",
                    "支付结果 IS NULL OR 支付结果 IN (N'成功', N'失败', N'处理中', N'已取消', N'已支付')");

                entity.HasIndex(e => e.订单生成时间)
                    .HasDatabaseName("IX_订单生成时间");

                entity.HasIndex(e => e.支付结果)
                    .HasDatabaseName("IX_支付结果");

                // Non-unique index, so two orders may carry the same transaction number as far as
                // the database is concerned.
                entity.HasIndex(e => e.订单交易号)
                    .HasDatabaseName("IX_订单交易号");
            });

            // 缴费订单明细配置
            modelBuilder.Entity<PaymentOrderDetail>(entity =>
            {
                // Each detail line is one fee for one patent within one payment order.
                entity.ToTable("tblPaymentOrderDetails");

                entity.HasKey(e => e.Id);

                // The 100-character length matches PaymentOrder.订单号, which this column references.
                entity.Property(e => e.上级缴费订单号)
                    .HasMaxLength(100)
                    .IsRequired();

                entity.Property(e => e.序号).IsRequired();

                entity.Property(e => e.申请号)
                    .HasMaxLength(13)
                    .IsRequired();

                entity.Property(e => e.票据抬头)
                    .HasMaxLength(100);

                entity.Property(e => e.统一社会信用代码)
                    .HasMaxLength(18);

                entity.Property(e => e.费用种类)
                    .HasMaxLength(100)
                    .IsRequired();

                entity.Property(e => e.费用金额)
                    .HasColumnType("decimal(10,2)")
                    .IsRequired();

                // Line numbers must be positive, and UQ_订单序号 below makes them unique within an
                // order.
                entity.HasCheckConstraint("CK_明细序号", "序号 > 0");
                entity.HasCheckConstraint("CK_明细费用金额", "费用金额 >= 0");
                entity.HasCheckConstraint("CK_明细统一社会信用代码",
                    "统一社会信用代码 IS NULL OR LEN(统一社会信用代码) = 18");

                // Deleting an order deletes its lines.
                entity.HasOne(e => e.订单)
                    .WithMany(o => o.订单明细列表)
                    .HasForeignKey(e => e.上级缴费订单号)
                    .OnDelete(DeleteBehavior.Cascade);

                // A patent that appears in any order line cannot be deleted while that line
                // exists; this relation has no collection on the patent side.
                entity.HasOne(e => e.专利)
                    .WithMany()
                    .HasForeignKey(e => e.申请号)
                    .OnDelete(DeleteBehavior.Restrict);

                entity.HasIndex(e => e.上级缴费订单号)
                    .HasDatabaseName("IX_明细订单号");

                entity.HasIndex(e => e.申请号)
                    .HasDatabaseName("IX_明细申请号");

                entity.HasIndex(e => new { e.上级缴费订单号, e.序号 })
                    .IsUnique()
                    .HasDatabaseName("UQ_订单序号");
            });

            // 所有应缴年费视图配置
            modelBuilder.Entity<VwAllAnnuityDue>(entity =>
            {
                // ToView maps the entity to a database view that EF Core migrations do not create
                // or alter, so the view's SQL must already be in the database. HasNoKey makes the
                // rows untracked and impossible to save through this context.
                entity.ToView("vwAllAnnuityDue");
                entity.HasNoKey();

                // Money columns read from the view use decimal(10,2), the same scale as the price
                // and receipt tables.
                entity.Property(e => e.年费)
                    .HasColumnType("decimal(10,2)");

                entity.Property(e => e.滞纳金)
                    .HasColumnType("decimal(10,2)");

                entity.Property(e => e.恢复费)
                    .HasColumnType("decimal(10,2)");
            });

            // 已缴费年度视图配置
            modelBuilder.Entity<VwPaidAnnuityYears>(entity =>
            {
                // Same keyless, read-only mapping as the view above; only the amount column needs
                // an explicit type.
                entity.ToView("vwPaidAnnuityYears");
                entity.HasNoKey();

                entity.Property(e => e.缴费金额)
                    .HasColumnType("decimal(10,2)");
            });

            // 应缴年费视图配置
            modelBuilder.Entity<VwUnpaidAnnuity>(entity =>
            {
                // Keyless view with the same three money columns as vwAllAnnuityDue, each mapped
                // as decimal(10,2).
                entity.ToView("vwUnpaidAnnuity");
                entity.HasNoKey();

                entity.Property(e => e.年费)
                    .HasColumnType("decimal(10,2)");

                entity.Property(e => e.滞纳金)
                    .HasColumnType("decimal(10,2)");

                entity.Property(e => e.恢复费)
                    .HasColumnType("decimal(10,2)");
            });

            // 订单已缴年度视图配置
            modelBuilder.Entity<VwOrderedAnnuityYears>(entity =>
            {
                // Keyless view; its amount uses the same type as PaymentOrderDetail.费用金额.
                entity.ToView("vwOrderedAnnuityYears");
                entity.HasNoKey();

                entity.Property(e => e.费用金额)
                    .HasColumnType("decimal(10,2)");
            });

            // 权利人配置
            modelBuilder.Entity<RightsHolder>(entity =>
            {
                // Master data for rights holders, with surrogate Id keys. Contacts hang off this
                // table through 权利人Id.
                entity.ToTable("tblRightsHolder");

                entity.HasKey(e => e.Id);

                entity.Property(e => e.Id)
                    .ValueGeneratedOnAdd();

                // Only 名称 is required; every other descriptive field may be NULL.
                entity.Property(e => e.名称)
                    .IsRequired()
                    .HasMaxLength(200);

                entity.Property(e => e.Name)
                    .HasMaxLength(200);

                // 完整信息字段
                entity.Property(e => e.法定代表人)
                    .HasMaxLength(100);

                // 邮编 is limited to 6 characters and checked by CK_客户_邮编, while the separate 邮政编码
                // column below allows 10 and has no check.
                entity.Property(e => e.邮编)
                    .HasMaxLength(6);

                entity.Property(e => e.地址)
                    .HasMaxLength(500);

                entity.Property(e => e.统一社会信用代码)
                    .HasMaxLength(18);

                entity.Property(e => e.缩写)
                    .HasMaxLength(100);

                entity.Property(e => e.银行账号)
                    .HasMaxLength(50);

                entity.Property(e => e.开户行)
                    .HasMaxLength(200);

                entity.Property(e => e.开户行行号)
                    .HasMaxLength(50);

                entity.Property(e => e.备注)
                    .HasMaxLength(500);

                entity.Property(e => e.法人代表)
                    .HasMaxLength(100);

                entity.Property(e => e.简称)
                    .HasMaxLength(100);

                entity.Property(e => e.组织机构代码)
                    .HasMaxLength(20);

                entity.Property(e => e.税号)
                    .HasMaxLength(20);

                entity.Property(e => e.注册地址)
                    .HasMaxLength(500);

                entity.Property(e => e.办公地址)
                    .HasMaxLength(500);

                entity.Property(e => e.邮政编码)
                    .HasMaxLength(10);

                entity.Property(e => e.固定电话)
                    .HasMaxLength(50);

                entity.Property(e => e.邮箱)
                    .HasMaxLength(100);

                entity.Property(e => e.创建时间)
                    .HasColumnType("datetime")
                    .HasDefaultValueSql("GETDATE()");

                // The credit code is optional, but when present it must be exactly 18 characters
                // long.
                entity.HasCheckConstraint("CK_客户_统一社会信用代码",
                    "统一社会信用代码 IS NULL OR LEN(统一社会信用代码) = 18");

                entity.HasCheckConstraint("CK_客户_邮编",
                    "邮编 IS NULL OR LEN(邮编) = 6");

                // Both indexes are non-unique, so the database accepts two rights holders with the
                // same name or the same credit code.
                entity.HasIndex(e => e.名称)
                    .HasDatabaseName("IX_客户名称");

                entity.HasIndex(e => e.统一社会信用代码)
                    .HasDatabaseName("IX_客户信用代码");
            });

            // 权利人联系人配置
            modelBuilder.Entity<RightsHolderContact>(entity =>
            {
                // Contacts belong to exactly one rights holder through the required 权利人Id.
                entity.ToTable("tblRightsHolderContact");

                entity.HasKey(e => e.Id);

                entity.Property(e => e.Id)
                    .ValueGeneratedOnAdd();

                entity.Property(e => e.权利人Id)
                    .IsRequired();

                entity.Property(e => e.姓名)
                    .IsRequired()
                    .HasMaxLength(100);

                entity.Property(e => e.职位)
                    .HasMaxLength(100);

                entity.Property(e => e.电话)
                    .HasMaxLength(50);

                entity.Property(e => e.手机)
                    .HasMaxLength(50);

                entity.Property(e => e.传真)
                    .HasMaxLength(50);

                entity.Property(e => e.邮箱)
                    .HasMaxLength(100);

                entity.Property(e => e.QQ)
                    .HasMaxLength(20);

                entity.Property(e => e.微信)
                    .HasMaxLength(50);

                // Defaults to false. Nothing at the database level limits how many contacts of one
                // holder may be marked as default.
                entity.Property(e => e.是否默认联系人)
                    .HasDefaultValue(false);

                entity.Property(e => e.备注)
                    .HasMaxLength(500);

                entity.Property(e => e.创建时间)
                    .HasColumnType("datetime")
                    .HasDefaultValueSql("GETDATE()");

                // Deleting a rights holder deletes all of its contacts.
                entity.HasOne(e => e.权利人)
                    .WithMany(c => c.联系人列表)
                    .HasForeignKey(e => e.权利人Id)
                    .OnDelete(DeleteBehavior.Cascade);

                entity.HasIndex(e => e.权利人Id)
                    .HasDatabaseName("IX_权利人联系人_权利人Id");

                // This composite index speeds up finding a holder's default contact, but it is not
                // unique, so it does not enforce a single default per holder.
                entity.HasIndex(e => new { e.权利人Id, e.是否默认联系人 })
                    .HasDatabaseName("IX_默认联系人");
            });

            // 发明人配置
            modelBuilder.Entity<CnPatentInventor>(entity =>
            {
                // Inventor rows reference the patent by 申请号; neither 申请号 nor the inventor name is
                // marked required here.
                entity.ToTable("tblCnPatentInventor");

                entity.HasKey(e => e.Id);

                entity.Property(e => e.申请号)
                    .HasMaxLength(13);

                entity.Property(e => e.发明人)
                    .HasMaxLength(200);

                entity.Property(e => e.变更日期)
                    .HasColumnType("date");

                entity.HasIndex(e => e.申请号)
                    .HasDatabaseName("IX_发明人_申请号");

                // The principal key 申请号 is already the bibliography's primary key. No OnDelete is
                // given, so EF's convention for the relationship decides what happens when a
                // patent is deleted.
                entity.HasOne(e => e.专利)
                    .WithMany(p => p.发明人列表)
                    .HasForeignKey(e => e.申请号)
                    .HasPrincipalKey(p => p.申请号);
            });

            // 代理机构主数据配置
            modelBuilder.Entity<CnAgency>(entity =>
            {
                // Master data for agencies. The agency name must be unique, and agents belong to
                // an agency through 代理机构Id.
                entity.ToTable("tblCnAgency");

                entity.HasKey(e => e.Id);

                entity.Property(e => e.Id)
                    .ValueGeneratedOnAdd();

                entity.Property(e => e.代理机构)
                    .IsRequired()
                    .HasMaxLength(300);

                entity.Property(e => e.Agency)
                    .HasMaxLength(300);

                entity.Property(e => e.负责人)
                    .HasMaxLength(100);

                entity.Property(e => e.机构代码)
                    .HasMaxLength(50);

                entity.Property(e => e.地址)
                    .HasMaxLength(500);

                entity.Property(e => e.统一社会信用代码)
                    .HasMaxLength(18);

                entity.Property(e => e.缩写)
                    .HasMaxLength(100);

                entity.Property(e => e.银行账号)
                    .HasMaxLength(50);

                entity.Property(e => e.开户行)
                    .HasMaxLength(200);

                entity.Property(e => e.备注)
                    .HasMaxLength(500);

                entity.Property(e => e.创建时间)
                    .HasColumnType("datetime")
                    .HasDefaultValueSql("GETDATE()");

                // Two agencies with the same 代理机构 name are rejected by the database.
                entity.HasIndex(e => e.代理机构)
                    .IsUnique()
                    .HasDatabaseName("UQ_代理机构主数据_名称");
            });

            // 代理师主数据配置
            modelBuilder.Entity<CnAgencyAgent>(entity =>
            {
                // Agent master data, one row per agent within an agency.
                entity.ToTable("tblCnAgencyAgent");

                entity.HasKey(e => e.Id);

                entity.Property(e => e.Id)
                    .ValueGeneratedOnAdd();

                entity.Property(e => e.代理机构Id)
                    .IsRequired();

                entity.Property(e => e.姓名)
                    .IsRequired()
                    .HasMaxLength(100);

                entity.Property(e => e.邮箱)
                    .HasMaxLength(200);

                entity.Property(e => e.手机)
                    .HasMaxLength(30);

                entity.Property(e => e.固定电话)
                    .HasMaxLength(30);

                entity.Property(e => e.是否在职)
                    .HasDefaultValue(true);

                entity.Property(e => e.是否为撰写代理师)
                    .HasDefaultValue(false);

                entity.Property(e => e.是否为签名代理师)
                    .HasDefaultValue(false);

                entity.Property(e => e.资格证号)
                    .HasMaxLength(50);

                entity.Property(e => e.执业证号)
                    .HasMaxLength(50);

                entity.Property(e => e.备注)
                    .HasMaxLength(500);

                entity.Property(e => e.创建时间)
                    .HasColumnType("datetime")
                    .HasDefaultValueSql("GETDATE()");

                // Deleting an agency deletes all of its agents.
                entity.HasOne(e => e.代理机构)
                    .WithMany(a => a.代理师列表)
                    .HasForeignKey(e => e.代理机构Id)
                    .OnDelete(DeleteBehavior.Cascade);

                entity.HasIndex(e => e.代理机构Id)
                    .HasDatabaseName("IX_代理师主数据_机构Id");

                // An agency cannot list two agents with the same 姓名, but the same name may appear
                // under different agencies.
                entity.HasIndex(e => new { e.代理机构Id, e.姓名 })
                    .IsUnique()
                    .HasDatabaseName("UQ_代理师主数据_机构姓名");
            });

            // 代理机构变更配置
            modelBuilder.Entity<CnPatentAgencyChange>(entity =>
            {
                // Each row is one agency change round of a patent, numbered by 变更次序 within its
                // 申请号.
                entity.ToTable("tblCnPatentAgencyChange");

                entity.HasKey(e => e.Id);

                entity.Property(e => e.Id)
                    .ValueGeneratedOnAdd();

                entity.Property(e => e.申请号)
                    .HasMaxLength(13)
                    .IsRequired();

                entity.Property(e => e.代理机构)
                    .HasMaxLength(300);

                entity.Property(e => e.变更日期)
                    .HasColumnType("date");

                entity.HasIndex(e => e.申请号)
                    .HasDatabaseName("IX_代理机构变更_申请号");

                // At most one agency row per patent and change round; the agent rows below rely on
                // this pair to find their group.
                entity.HasIndex(e => new { e.申请号, e.变更次序 })
                    .IsUnique()
                    .HasDatabaseName("UQ_代理机构变更_申请号变更次序");

                // Relationship without navigation properties. Deleting the patent deletes its
                // agency change rows, and through the next relation their agent rows.
                entity.HasOne<CnPatentBibliography>()
                    .WithMany()
                    .HasForeignKey(e => e.申请号)
                    .HasPrincipalKey(p => p.申请号)
                    .OnDelete(DeleteBehavior.Cascade);

                // The pair (申请号, 变更次序) serves as the principal key, so EF treats it as an
                // alternate key of this table. Agent rows join their group on both columns, and
                // deleting a change row deletes the agents listed under it.
                entity.HasMany(e => e.代理师明细列表)
                    .WithOne(d => d.变更组)
                    .HasForeignKey(d => new { d.申请号, d.变更次序 })
                    .HasPrincipalKey(e => new { e.申请号, e.变更次序 })
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // 代理师变更配置
            modelBuilder.Entity<CnPatentAgencyChangeAgent>(entity =>
            {
                // Agents named in one agency change round; each row's 申请号 and 变更次序 must match an
                // existing change row.
                entity.ToTable("tblCnPatentAgencyChangeAgent");

                entity.HasKey(e => e.Id);

                entity.Property(e => e.Id)
                    .ValueGeneratedOnAdd();

                entity.Property(e => e.申请号)
                    .HasMaxLength(13)
                    .IsRequired();

                entity.Property(e => e.代理师)
                    .IsRequired()
                    .HasMaxLength(200);

                entity.HasIndex(e => e.申请号)
                    .HasDatabaseName("IX_代理师变更_申请号");

                // Within one patent and change round each 代理师序号 may occur once; for example,
                // positions 1 and 2 in round 0.
                entity.HasIndex(e => new { e.申请号, e.变更次序, e.代理师序号 })
                    .IsUnique()
                    .HasDatabaseName("UQ_代理师变更_申请号变更次序序号");
            });

            // PCT记录配置
            modelBuilder.Entity<CnPatentPct>(entity =>
            {
                entity.ToTable("tblCnPatentPct");

                // 申请号 is both the primary key and the foreign key, so a patent has at most one PCT
                // row.
                entity.HasKey(e => e.申请号);

                entity.Property(e => e.申请号)
                    .HasMaxLength(13);

                entity.Property(e => e.PCT国际申请号)
                    .HasMaxLength(50);

                entity.Property(e => e.PCT国际申请日)
                    .HasColumnType("date");

                entity.Property(e => e.PCT国际申请进入国家阶段日)
                    .HasColumnType("date");

                // One-to-one with the bibliography row; deleting the patent deletes its PCT
                // record.
                entity.HasOne(e => e.专利)
                    .WithOne(p => p.PCT记录)
                    .HasForeignKey<CnPatentPct>(e => e.申请号)
                    .HasPrincipalKey<CnPatentBibliography>(p => p.申请号)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // 分案记录配置
            modelBuilder.Entity<CnPatentDivisionalApplication>(entity =>
            {
                entity.ToTable("tblCnPatentDivisionalApplication");

                // Same shared-key pattern as the PCT table: at most one divisional record per
                // patent.
                entity.HasKey(e => e.申请号);

                entity.Property(e => e.申请号)
                    .HasMaxLength(13);

                entity.Property(e => e.分案提交日)
                    .HasColumnType("date");

                // One-to-one with the bibliography, removed together with the patent.
                entity.HasOne(e => e.专利)
                    .WithOne(p => p.分案记录)
                    .HasForeignKey<CnPatentDivisionalApplication>(e => e.申请号)
                    .HasPrincipalKey<CnPatentBibliography>(p => p.申请号)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // 身份证号配置
            modelBuilder.Entity<ChinaCitizenID>(entity =>
            {
                // Stand-alone table with no relationships; rows are keyed by Id.
                entity.ToTable("tblChinaCitizenID");

                entity.HasKey(e => e.Id);

                entity.Property(e => e.姓名)
                    .HasMaxLength(100);

                entity.Property(e => e.身份证号码)
                    .HasMaxLength(18);

                entity.Property(e => e.出生日期)
                    .HasColumnType("date");

                entity.Property(e => e.性别)
                    .HasMaxLength(10);

                // An ID number can be stored only once, so inserting a duplicate 身份证号码 fails on
                // UX_身份证号_身份证号码.
                entity.HasIndex(e => e.身份证号码)
                    .IsUnique()
                    .HasDatabaseName("UX_身份证号_身份证号码");
            });

            // 通知书配置
            modelBuilder.Entity<CnPatentOfficeNotice>(entity =>
            {
                // Office notices keyed by Id, with fee lines attached through 发文序号 rather than Id.
                entity.ToTable("tblCnOfficeNotice");

                entity.HasKey(e => e.Id);

                entity.Property(e => e.申请号)
                    .HasMaxLength(13);

                entity.Property(e => e.通知书名称)
                    .HasMaxLength(100);

                entity.Property(e => e.通知书编号)
                    .HasMaxLength(20);

                entity.Property(e => e.通知书编码)
                    .HasMaxLength(20);

                // 发文序号 links fee rows to their notice; its 20-character limit matches
                // CnOfficeNoticeFee.发文序号.
                entity.Property(e => e.发文序号)
                    .HasMaxLength(20);

                entity.Property(e => e.发文日)
                    .HasColumnType("date");

                entity.Property(e => e.申请日)
                    .HasColumnType("date");

                entity.Property(e => e.截止日期)
                    .HasColumnType("date");

                entity.Property(e => e.逾期日期)
                    .HasColumnType("date");

                entity.Property(e => e.专利名称)
                    .HasMaxLength(300);

                entity.Property(e => e.事务所案号)
                    .HasMaxLength(50);

                entity.Property(e => e.答复代理人)
                    .HasMaxLength(50);

                entity.Property(e => e.案件编号)
                    .HasMaxLength(50);

                entity.Property(e => e.备注)
                    .HasMaxLength(500);

                // Money uses decimal(10,2) like the other tables, and the reduction factor uses
                // decimal(5,2) like the applicant table. No check limits the factor here.
                entity.Property(e => e.年费)
                    .HasColumnType("decimal(10,2)");

                entity.Property(e => e.费减)
                    .HasColumnType("decimal(5,2)");

                entity.Property(e => e.源文件名)
                    .HasMaxLength(300);

                // Because fees reference 发文序号 instead of the primary key, EF makes 发文序号 an
                // alternate key: it must be unique and non-null among notices, and a fee row finds
                // its notice by that value.
                entity.HasMany(e => e.费用列表)
                    .WithOne(f => f.通知书)
                    .HasForeignKey(f => f.发文序号)
                    .HasPrincipalKey(e => e.发文序号);

                // Non-unique, since one patent can receive many notices.
                entity.HasIndex(e => e.申请号)
                    .HasDatabaseName("IX_通知书_申请号");
            });

            // 通知书费用配置
            modelBuilder.Entity<CnOfficeNoticeFee>(entity =>
            {
                // Fee lines of a notice. Unlike receipt details, they have no check tying 金额 to 数量
                // and 单价.
                entity.ToTable("tblCnOfficeNoticeFee");

                entity.HasKey(e => e.Id);

                entity.Property(e => e.发文序号)
                    .HasMaxLength(20);

                entity.Property(e => e.项目名称)
                    .HasMaxLength(100);

                entity.Property(e => e.数量)
                    .HasColumnType("decimal(10,2)");

                entity.Property(e => e.单价)
                    .HasColumnType("decimal(10,2)");

                entity.Property(e => e.金额)
                    .HasColumnType("decimal(10,2)");

                entity.Property(e => e.缴费状态)
                    .HasMaxLength(10);

                entity.Property(e => e.截止日期)
                    .HasColumnType("date");

                entity.Property(e => e.备注)
                    .HasMaxLength(500);

                // Supports loading all fees of one notice by 发文序号.
                entity.HasIndex(e => e.发文序号)
                    .HasDatabaseName("IX_通知书费用_发文序号");
            });

            // 案件状态与排序码配置
            modelBuilder.Entity<PatentStatusAndSortCode>(entity =>
            {
                // Reference table of case statuses; patents store the status text, which
                // references this table's 案件状态 column.
                entity.ToTable("tblPatentStatusAndSortCode");

                entity.HasKey(e => e.ID);

                // IDs are never generated by the database. They come from the seed below, so any
                // row added later must supply its own ID.
                entity.Property(e => e.ID)
                    .ValueGeneratedNever()
                    .IsRequired();

                entity.Property(e => e.排序码);

                entity.Property(e => e.案件状态)
                    .HasMaxLength(20);

                entity.Property(e => e.FillingStatus)
                    .HasMaxLength(255);

                entity.Property(e => e.备注)
                    .HasMaxLength(255);

                // Indexes to find a status by sort code or by name; the name is also the alternate
                // key used by the bibliography's foreign key.
                entity.HasIndex(e => e.排序码)
                    .HasDatabaseName("IX_排序码");

                entity.HasIndex(e => e.案件状态)
                    .HasDatabaseName("IX_案件状态");

                // 新库所需的案件状态（专利的 案件状态 外键指向本表）：
                // PatentStatusCategory.Map、NoticeStatusMapper、StatusRuleEngine 用到的状态，排序码依此顺序
                var 案件状态列表 = new[]
                {
                    "专利权维持", "等年登印费", "等年登印费收据", "等待颁证公告", "准备颁证公告", "等年费滞纳金", "待公告", "公告封卷", "待发授权办登通知书",
                    "撤回专利申请", "视为放弃失效", "届满终止失效", "无效宣告失效", "逾期视撤失效", "未缴年费终止失效", "实审请求视撤失效", "视为放弃，等恢复",
                    "届满终止，待失效", "无申请费视撤失效", "逾期视撤，等恢复", "未缴年费专利权终止，等恢复", "放弃专利权（同样发明创造）", "实审请求视撤，等恢复",
                    "放弃专利权（主动放弃）", "放弃专利权（重复授权）", "未缴申请费视撤，等恢复", "复审维持驳回决定，等行政诉讼", "驳回等复审请求", "驳回失效",
                    "等待申请费", "等待公布", "等待实审请求", "等待实审提案", "一通出案待答复", "中通出案待答复", "等待前置审查发送", "复通出案待答复", "进入审查",
                    "一通答审意见撰写中", "等发明人确认一通答审意见", "等IPR确认一通答审意见", "等一通答审意见回执", "中通答审意见撰写中", "等发明人确认中通答审意见",
                    "等IPR确认中通答审意见", "等中通答审意见回执", "复通答审意见撰写中", "等发明人确认复通答审意见", "等IPR确认复通答审意见", "等复通答审意见回执",
                    "复审请求意见撰写中", "等发明人确认复审请求意见", "等IPR确认复审请求意见", "等复审请求回执", "一通回案实审", "中通回案实审", "复通回案审查",
                    "待发复审请求受理通知书", "国优视撤"
                };
                // Each status gets ID and 排序码 equal to its position plus one: 专利权维持 gets 1, 等年登印费
                // gets 2, and 国优视撤, the 59th entry, gets 59. Inserting a name mid-list shifts the
                // numbers of all later entries, and the next migration would update those seeded
                // rows. Appending keeps existing IDs stable.
                entity.HasData(案件状态列表.Select((状态, i) =>
                    new PatentStatusAndSortCode { ID = i + 1, 排序码 = i + 1, 案件状态 = 状态 }));
            });

            // 通知书费用缴费状态视图配置
            modelBuilder.Entity<VwOfficeNoticeFeeStatus>(entity =>
            {
                // Keyless view of notice fees with their payment state; the three numeric columns
                // match the fee table's types.
                entity.ToView("vwOfficeNoticeFeeStatus");
                entity.HasNoKey();

                entity.Property(e => e.数量)
                    .HasColumnType("decimal(10,2)");

                entity.Property(e => e.单价)
                    .HasColumnType("decimal(10,2)");

                entity.Property(e => e.金额)
                    .HasColumnType("decimal(10,2)");
            });

            // 收据明细视图配置
            modelBuilder.Entity<VwReceiptsDetails>(entity =>
            {
                // Keyless view that combines receipt header columns with their detail lines.
                // Column sizes mirror tblAnnuityReceipt and tblReceiptDetails.
                entity.ToView("vwReceiptsDetails");
                entity.HasNoKey();

                entity.Property(e => e.票据号码)
                    .HasMaxLength(50);

                entity.Property(e => e.票据代码)
                    .HasMaxLength(50);

                entity.Property(e => e.校验码)
                    .HasMaxLength(50);

                entity.Property(e => e.缴费日期)
                    .HasColumnType("date");

                entity.Property(e => e.开票日期)
                    .HasColumnType("date");

                entity.Property(e => e.申请号)
                    .HasMaxLength(13);

                entity.Property(e => e.总金额)
                    .HasColumnType("decimal(10,2)");

                entity.Property(e => e.交款人统一社会信用代码)
                    .HasMaxLength(18);

                entity.Property(e => e.交款人)
                    .HasMaxLength(200);

                entity.Property(e => e.缴费方式)
                    .HasMaxLength(50);

                entity.Property(e => e.订单号)
                    .HasMaxLength(100);

                entity.Property(e => e.备注)
                    .HasMaxLength(500);

                entity.Property(e => e.项目编码)
                    .HasMaxLength(50);

                entity.Property(e => e.项目名称)
                    .HasMaxLength(200);

                entity.Property(e => e.单价)
                    .HasColumnType("decimal(10,2)");

                entity.Property(e => e.金额)
                    .HasColumnType("decimal(10,2)");
            });

            // 缺少收据的缴费记录视图配置
            modelBuilder.Entity<VwMissingReceipts>(entity =>
            {
                // Keyless view of payment records; its lengths for order number, fee type and
                // payer title differ from tblPaymentOrderDetails.
                entity.ToView("vwMissingReceipts");
                entity.HasNoKey();

                entity.Property(e => e.网上缴费订单号)
                    .HasMaxLength(50);

                entity.Property(e => e.申请号)
                    .HasMaxLength(13);

                entity.Property(e => e.费用种类)
                    .HasMaxLength(50);

                entity.Property(e => e.费用金额)
                    .HasColumnType("decimal(10,2)");

                entity.Property(e => e.票据抬头)
                    .HasMaxLength(200);

                entity.Property(e => e.统一社会信用代码)
                    .HasMaxLength(18);

                entity.Property(e => e.支付时间)
                    .HasColumnType("datetime");
            });

            // 当前专利权利人视图配置
            modelBuilder.Entity<VwCnPatentCurrentApplicant>(entity =>
            {
                // Keyless view of applicant rows per patent, with the same column types as
                // tblCnPatentApplicant.
                entity.ToView("vwCnPatentCurrentApplicant");
                entity.HasNoKey();

                entity.Property(e => e.申请号)
                    .HasMaxLength(13);

                entity.Property(e => e.申请人)
                    .HasMaxLength(200);

                entity.Property(e => e.变更日期)
                    .HasColumnType("date");

                entity.Property(e => e.费减)
                    .HasColumnType("decimal(5,2)");

                entity.Property(e => e.创建时间)
                    .HasColumnType("datetime");
            });

            // Adds the price seed rows to the CnPatentAnnuityPrice entity configured above.
            // HasData may be called at any point in OnModelCreating.
            SeedAnnuityPriceData(modelBuilder);
        }

        /// <summary>
        /// 年费价格数据填充（根据国家知识产权局规定）
        /// </summary>
        private void SeedAnnuityPriceData(ModelBuilder modelBuilder)
        {
            // All seed rows are gathered first and passed to HasData in a single call at the end.
            var data = new List<CnPatentAnnuityPrice>();
            // A single counter runs across all three loops, so the Ids continue from one type to
            // the next. 发明 years 1–20 get Ids 1–20, 实用新型 years 1–10 get 21–30, and 外观设计 years 1–15
            // get 31–45. Reordering the loops or adding a year renumbers every later Id, which the
            // next migration turns into updates of the seeded rows.
            int id = 1;

            // 发明专利（1-20年）
            var fmPrices = new[] {
                (year: 1, price: 900m), (year: 2, price: 900m), (year: 3, price: 900m),
                (year: 4, price: 1200m), (year: 5, price: 1200m), (year: 6, price: 1200m),
                (year: 7, price: 2000m), (year: 8, price: 2000m), (year: 9, price: 2000m),
                (year: 10, price: 4000m), (year: 11, price: 4000m), (year: 12, price: 4000m),
                (year: 13, price: 6000m), (year: 14, price: 6000m), (year: 15, price: 6000m),
                (year: 16, price: 8000m), (year: 17, price: 8000m), (year: 18, price: 8000m),
                (year: 19, price: 8000m), (year: 20, price: 8000m)
            };

            // For each year, 减70 is 30% and 减85 is 15% of the full price. For year 10 at 4000,
            // that gives 1200 and 600, which satisfy CK_价格, CK_减70价格 and CK_减85价格. Decimal
            // multiplication keeps these exact to two places.
            foreach (var (year, price) in fmPrices)
            {
                data.Add(new CnPatentAnnuityPrice()
                {
                    Id = id++,
                    年度 = year,
                    专利类型 = "发明",
                    价格 = price,
                    减70 = price * 0.3m,
                    减85 = price * 0.15m
                });
            }

            // 实用新型（1-10年）
            var xyPrices = new[] {
                (year: 1, price: 600m), (year: 2, price: 600m), (year: 3, price: 600m),
                (year: 4, price: 900m), (year: 5, price: 900m),
                (year: 6, price: 1200m), (year: 7, price: 1200m), (year: 8, price: 1200m),
                (year: 9, price: 2000m), (year: 10, price: 2000m)
            };

            // Same derivation for utility models. Year 1 at 600 gives Id 21 with 180 and 90, and
            // year 10 at 2000 gives Id 30 with 600 and 300.
            foreach (var (year, price) in xyPrices)
            {
                data.Add(new CnPatentAnnuityPrice()
                {
                    Id = id++,
                    年度 = year,
                    专利类型 = "实用新型",
                    价格 = price,
                    减70 = price * 0.3m,
                    减85 = price * 0.15m
                });
            }

            // 外观设计（1-15年）
            var wgPrices = new[] {
                (year: 1, price: 600m), (year: 2, price: 600m), (year: 3, price: 600m),
                (year: 4, price: 900m), (year: 5, price: 900m),
                (year: 6, price: 1200m), (year: 7, price: 1200m), (year: 8, price: 1200m),
                (year: 9, price: 2000m), (year: 10, price: 2000m),
                (year: 11, price: 3000m), (year: 12, price: 3000m), (year: 13, price: 3000m),
                (year: 14, price: 3000m), (year: 15, price: 3000m)
            };

            // Same derivation for designs. Year 11 at 3000 gives Id 41 with 900 and 450, and year
            // 15 gives Id 45.
            foreach (var (year, price) in wgPrices)
            {
                data.Add(new CnPatentAnnuityPrice()
                {
                    Id = id++,
                    年度 = year,
                    专利类型 = "外观设计",
                    价格 = price,
                    减70 = price * 0.3m,
                    减85 = price * 0.15m
                });
            }

            // Registers all 45 rows as seed data. Migrations compare them by Id with the previous
            // snapshot, then insert, update or delete rows to match.
            modelBuilder.Entity<CnPatentAnnuityPrice>().HasData(data);
        }
    }
}
