/*
 * EF6 configuration of this assembly (found by EF next to the Entities context): registers the
 * factory and the provider services for the invariant name "System.Data.SqlServerCe.4.0".
 */
using System.Data.Entity;
using System.Data.Entity.SqlServerCompact;
using System.Data.SqlServerCe;

namespace ZenriLio.Service.Repository.Repositories.SqlServerCe
{
    public class SqlCeConfiguration : DbConfiguration
    {
        public SqlCeConfiguration()
        {
            SetProviderFactory(SqlCeProviderServices.ProviderInvariantName, SqlCeProviderFactory.Instance);
            SetProviderServices(SqlCeProviderServices.ProviderInvariantName, SqlCeProviderServices.Instance);
        }
    }
}
