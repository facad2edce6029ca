/*
 * Adds a nullable CpqueryId text column to tblCnPatentBibliography, and Down removes it again. EF
 * Core finds the class through its DbContext and Migration attributes and runs Up or Down against
 * the PatentDbContext database.
 */
using CnPatentManager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CnPatentManager.Migrations
{
    /// <summary>
    /// 为专利书目表添加CPquery编号字段
    /// 
    /// 数据库设计：
    /// - 表名：tblCnPatentBibliography
    /// - 列名：CpqueryId (数据库列) => CpqueryId (C#属性)
    /// - 类型：NVARCHAR(200)，可为空
    /// </summary>
    [DbContext(typeof(PatentDbContext))]
    [Migration("20260202000000_AddCpqueryIdField")]
    public class AddCpqueryIdField : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable with no default, so every existing row gets NULL here.
            migrationBuilder.AddColumn<string>(
                name: "CpqueryId",
                table: "tblCnPatentBibliography",
                type: "nvarchar(200)",
                maxLength: 200,
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column loses any CpqueryId values stored since Up.
            migrationBuilder.DropColumn(
                name: "CpqueryId",
                table: "tblCnPatentBibliography");
        }
    }
}
