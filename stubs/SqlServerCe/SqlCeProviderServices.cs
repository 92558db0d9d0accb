/*
 * Stand-in for the EF6 provider "System.Data.SqlServerCe.4.0" (System.Data.Entity.SqlServerCompact):
 * the manifest and the SQL come from the MySQL EF6 provider (MySql.Data.Entity), and each command
 * it makes is copied into a SqlCeCommand so that it runs on the SqlCeConnection stand-in.
 */
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.SqlServerCe;
using MySql.Data.MySqlClient;

namespace System.Data.Entity.SqlServerCompact
{
    public class SqlCeProviderServices : DbProviderServices
    {
        public const string ProviderInvariantName = "System.Data.SqlServerCe.4.0";
        public static readonly SqlCeProviderServices Instance = new SqlCeProviderServices();
        private static readonly DbProviderServices mysql = new MySqlProviderServices();

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return "5.5";
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return mysql.GetProviderManifest(manifestToken);
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            return new CommandDefinition(mysql.CreateCommandDefinition(providerManifest, commandTree));
        }

        private class CommandDefinition : DbCommandDefinition
        {
            private readonly DbCommandDefinition inner;

            public CommandDefinition(DbCommandDefinition inner)
            {
                this.inner = inner;
            }

            public override DbCommand CreateCommand()
            {
                DbCommand m = inner.CreateCommand();
                var c = new SqlCeCommand { CommandText = m.CommandText, CommandType = m.CommandType };
                foreach (DbParameter p in m.Parameters)
                {
                    c.Parameters.Add(new SqlCeParameter { ParameterName = p.ParameterName, DbType = p.DbType, Direction = p.Direction, Size = p.Size, IsNullable = p.IsNullable, Value = p.Value });
                }
                return c;
            }
        }
    }
}
