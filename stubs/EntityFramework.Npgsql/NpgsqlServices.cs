// Stand-in for an Entity Framework 6 provider for PostgreSQL (EntityFramework6.Npgsql is not served).
// It lets EF6's SQL Server provider write each command and turns that T-SQL into PostgreSQL for
// Npgsql. Web.config registers it under the invariant name Npgsql.
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.SqlServer;
using System.Text.RegularExpressions;
using Npgsql;

namespace EntityFramework.Npgsql.StandIn
{
    public sealed class NpgsqlServices : DbProviderServices
    {
        public static readonly NpgsqlServices Instance = new NpgsqlServices();

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            DbCommand sqlServerCommand = SqlProviderServices.Instance.CreateCommandDefinition(commandTree).CreateCommand();
            var command = new NpgsqlCommand(ToPostgreSql(sqlServerCommand.CommandText));
            foreach (DbParameter parameter in sqlServerCommand.Parameters)
            {
                command.Parameters.Add(new NpgsqlParameter(Regex.Replace(parameter.ParameterName, @"^@?(\d+)$", "p$1"), parameter.Value)
                {
                    Direction = parameter.Direction
                });
            }
            return CreateCommandDefinition(command);
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            // The token is always SQL Server 2008's, so the column types follow SQL Server's
            // manifest; the EntityFramework6.Npgsql provider has its own PostgreSQL manifest.
            return "2008";
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return SqlProviderServices.Instance.GetProviderManifest(manifestToken);
        }

        private static string ToPostgreSql(string sql)
        {
            sql = sql.Replace("[dbo].", string.Empty);
            sql = Regex.Replace(sql, @"\[([^\]]*)\]", "\"$1\"");
            sql = Regex.Replace(sql, @"^SELECT TOP \(([^)]+)\) (.*)$", "SELECT $2 LIMIT $1", RegexOptions.Singleline);
            sql = Regex.Replace(sql, @"^INSERT """, "INSERT INTO \"");
            sql = Regex.Replace(sql, @"^DELETE """, "DELETE FROM \"");
            return Regex.Replace(sql, @"@(\d+)\b", "@p$1");
        }
    }
}
