using System.Data.Entity;
using System.Linq;

namespace PrilaRo.Mes.CustomDataModel
{
    /// <summary>
    /// The custom entities of the MES database, made by DataModel/schema.sql.
    /// </summary>
    public class CustomEntities : DbContext
    {
        static CustomEntities()
        {
            // The schema script makes the database: the model neither creates nor checks it.
            Database.SetInitializer<CustomEntities>(null);
        }

        public CustomEntities()
            : base("name=CustomEntities")
        {
        }

        public DbSet<USER_FILE> USER_FILE { get; set; }

        public decimal GetSequenceNextValue(string sequenceName)
        {
            return GetSequenceNextValues(sequenceName, 1).Single();
        }

        public decimal[] GetSequenceNextValues(string sequenceName, int count)
        {
            return Database.SqlQuery<decimal>("SELECT nextval(CAST({0} AS regclass))::numeric FROM generate_series(1, {1})", sequenceName, count).ToArray();
        }

        public decimal RegisterUserSession(string userName)
        {
            return Database.SqlQuery<decimal>("SELECT REGISTER_USER_SESSION({0})", userName).Single();
        }

        public void UnregisterUserSession(decimal sessionId)
        {
            Database.ExecuteSqlCommand("SELECT UNREGISTER_USER_SESSION({0})", sessionId);
        }
    }
}
