/*
 * Entity Framework DbContext exposing license, node-information and usage sets. The parameterless
 * constructor uses the connection string named Entities from configuration. OnModelCreating throws
 * UnintentionalCodeFirstException, so the model must come from an existing mapping, not
 * code-first.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace ZenriLio.Service.Repository.Repositories.SqlServerCe
{
    public class Entities : DbContext
    {
        public Entities()
            : base("name=Entities")
        {
        }
    
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            throw new UnintentionalCodeFirstException();
        }
    
        public virtual DbSet<SqlCeLicense> SqlCeLicenses { get; set; }
        public virtual DbSet<SqlCeNodeInformation> SqlCeNodeInformations { get; set; }
        public virtual DbSet<SqlCeUsageInformation> SqlCeUsageInformations { get; set; }

        public Entities(String connectionString) : base(connectionString) {
        }
    }
}
