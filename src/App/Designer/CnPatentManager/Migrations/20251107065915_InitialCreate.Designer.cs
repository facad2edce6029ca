using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.Metadata;
using CnPatentManager.Data;

#nullable disable

namespace CnPatentManager.Migrations
{
    public partial class InitialCreate : Migration
    {
    }
}
