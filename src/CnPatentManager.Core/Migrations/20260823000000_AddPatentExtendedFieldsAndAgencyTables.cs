/*
 * Extends tblCnPatentBibliography with five nullable columns and creates four child tables keyed
 * on its 申请号 for agencies, agents, PCT data and divisional filing data. Every Up step is raw SQL
 * guarded by an existence check, so it skips columns or tables already in the database instead of
 * failing. Down drops the four tables and then the added columns.
 */
using CnPatentManager.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CnPatentManager.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PatentDbContext))]
    [Migration("20260823000000_AddPatentExtendedFieldsAndAgencyTables")]
    public partial class AddPatentExtendedFieldsAndAgencyTables : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // 专利主表新增字段
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('tblCnPatentBibliography') AND name = N'失效日')
                    ALTER TABLE tblCnPatentBibliography ADD 失效日 DATE NULL
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('tblCnPatentBibliography') AND name = N'逾期日期')
                    ALTER TABLE tblCnPatentBibliography ADD 逾期日期 DATE NULL
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('tblCnPatentBibliography') AND name = N'摘要')
                    ALTER TABLE tblCnPatentBibliography ADD 摘要 NVARCHAR(MAX) NULL
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('tblCnPatentBibliography') AND name = N'优先权')
                    ALTER TABLE tblCnPatentBibliography ADD 优先权 NVARCHAR(500) NULL
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('tblCnPatentBibliography') AND name = N'IPC分类号')
                    ALTER TABLE tblCnPatentBibliography ADD IPC分类号 NVARCHAR(200) NULL
            ");

            // 代理机构表
            migrationBuilder.Sql(@"
                IF OBJECT_ID('tblCnPatentAgency', 'U') IS NULL
                BEGIN
                    CREATE TABLE tblCnPatentAgency (
                        Id INT IDENTITY(1,1) NOT NULL,
                        申请号 NVARCHAR(13) NOT NULL,
                        代理机构 NVARCHAR(200) NOT NULL,
                        代理机构序号 INT NOT NULL DEFAULT 1,
                        变更次序 INT NOT NULL DEFAULT 0,
                        变更日期 DATE NULL,
                        CONSTRAINT PK_tblCnPatentAgency PRIMARY KEY (Id),
                        CONSTRAINT FK_tblCnPatentAgency_tblCnPatentBibliography FOREIGN KEY (申请号)
                            REFERENCES tblCnPatentBibliography (申请号) ON DELETE CASCADE
                    );
                    CREATE UNIQUE INDEX UQ_代理机构_申请号变更次序序号 ON tblCnPatentAgency (申请号, 变更次序, 代理机构序号);
                END
            ");

            // 代理师表
            migrationBuilder.Sql(@"
                IF OBJECT_ID('tblCnPatentAgent', 'U') IS NULL
                BEGIN
                    CREATE TABLE tblCnPatentAgent (
                        Id INT IDENTITY(1,1) NOT NULL,
                        申请号 NVARCHAR(13) NOT NULL,
                        代理师 NVARCHAR(200) NOT NULL,
                        代理师序号 INT NOT NULL DEFAULT 1,
                        变更次序 INT NOT NULL DEFAULT 0,
                        变更日期 DATE NULL,
                        CONSTRAINT PK_tblCnPatentAgent PRIMARY KEY (Id),
                        CONSTRAINT FK_tblCnPatentAgent_tblCnPatentBibliography FOREIGN KEY (申请号)
                            REFERENCES tblCnPatentBibliography (申请号) ON DELETE CASCADE
                    );
                    CREATE UNIQUE INDEX UQ_代理师_申请号变更次序序号 ON tblCnPatentAgent (申请号, 变更次序, 代理师序号);
                END
            ");

            // PCT申请表
            migrationBuilder.Sql(@"
                IF OBJECT_ID('tblCnPatentPct', 'U') IS NULL
                BEGIN
                    CREATE TABLE tblCnPatentPct (
                        申请号 NVARCHAR(13) NOT NULL,
                        PCT国际申请号 NVARCHAR(50) NULL,
                        PCT国际申请日 DATE NULL,
                        PCT国际申请进入国家阶段日 DATE NULL,
                        CONSTRAINT PK_tblCnPatentPct PRIMARY KEY (申请号),
                        CONSTRAINT FK_tblCnPatentPct_tblCnPatentBibliography FOREIGN KEY (申请号)
                            REFERENCES tblCnPatentBibliography (申请号) ON DELETE CASCADE
                    );
                END
            ");

            // 分案申请表
            migrationBuilder.Sql(@"
                IF OBJECT_ID('tblCnPatentDivisionalApplication', 'U') IS NULL
                BEGIN
                    CREATE TABLE tblCnPatentDivisionalApplication (
                        申请号 NVARCHAR(13) NOT NULL,
                        分案提交日 DATE NULL,
                        CONSTRAINT PK_tblCnPatentDivisionalApplication PRIMARY KEY (申请号),
                        CONSTRAINT FK_tblCnPatentDivisionalApplication_tblCnPatentBibliography FOREIGN KEY (申请号)
                            REFERENCES tblCnPatentBibliography (申请号) ON DELETE CASCADE
                    );
                END
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each new table's only foreign key points at tblCnPatentBibliography, so the four can
            // be dropped in any order. This table uses 申请号 itself as primary key, so it holds at
            // most one row per application, and ON DELETE CASCADE removes that row with its
            // bibliography record.
            migrationBuilder.DropTable(
                name: "tblCnPatentDivisionalApplication");

            // Like the divisional table, this one is keyed on 申请号 alone: one PCT row per
            // application, deleted along with the bibliography row.
            migrationBuilder.DropTable(
                name: "tblCnPatentPct");

            // Agent rows are numbered by 代理师序号 within a 变更次序 of an application. The unique index
            // on the three columns rejects a repeated triple, and it goes away with the table.
            migrationBuilder.DropTable(
                name: "tblCnPatentAgent");

            // The unique index on (申请号, 变更次序, 代理机构序号) rejects, for example, two agencies both
            // numbered 1 in change step 0 of one application. The defaults 1 and 0 apply when an
            // insert omits these columns.
            migrationBuilder.DropTable(
                name: "tblCnPatentAgency");

            // DROP COLUMN IF EXISTS lets the rollback proceed when a column is already absent,
            // matching the existence checks in Up.
            migrationBuilder.Sql(@"
                ALTER TABLE tblCnPatentBibliography DROP COLUMN IF EXISTS IPC分类号
                ALTER TABLE tblCnPatentBibliography DROP COLUMN IF EXISTS 优先权
                ALTER TABLE tblCnPatentBibliography DROP COLUMN IF EXISTS 摘要
                ALTER TABLE tblCnPatentBibliography DROP COLUMN IF EXISTS 逾期日期
                ALTER TABLE tblCnPatentBibliography DROP COLUMN IF EXISTS 失效日
            ");
        }
    }
}
