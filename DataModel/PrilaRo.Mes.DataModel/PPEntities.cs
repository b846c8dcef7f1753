/*
 * Gives the MES code one EF6 context whose only mapped set is the image table; everything else
 * runs as a single raw SELECT through Database.SqlQuery or ExecuteSqlCommand. Sequence values come
 * from nextval in bulk. The session id that RegisterUserSession returns is what
 * UnregisterUserSession takes. Each Delete method differs only in the fixed function name it hands
 * to RunDeleteFunction.
 */
using System.Data.Entity;
using System.Linq;

namespace PrilaRo.Mes.DataModel
{
    /// <summary>
    /// The PP entities of the MES database. Its tables, sequences and stored functions are made
    /// by DataModel/schema.sql; each method here runs one of them.
    /// </summary>
    public class PPEntities : DbContext
    {
        static PPEntities()
        {
            // The schema script makes the database: the model neither creates nor checks it.
            Database.SetInitializer<PPEntities>(null);
        }

        /// <summary>
        /// The name= form makes EF read the PPEntities connection string from the config file and
        /// throw when it is missing, instead of treating the text as a database name.
        /// </summary>
        public PPEntities()
            : base("name=PPEntities")
        {
        }

        public DbSet<QC_INSP_ORDER_IMAGE> QC_INSP_ORDER_IMAGE { get; set; }

        public decimal GetSequenceNextValue(string sequenceName)
        {
            return GetSequenceNextValues(sequenceName, 1).Single();
        }

        public decimal[] GetSequenceNextValues(string sequenceName, int count)
        {
            // nextval returns bigint, and the ::numeric cast lets SqlQuery<decimal> read it. The
            // regclass cast resolves the sequence name, which may be schema-qualified, and fails
            // for an unknown one. generate_series gives one row per value: count 3 calls nextval
            // three times in one round trip, and count 0 or less gives an empty array.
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

        public string DeleteMM_BOM(decimal bomNumber)
        {
            return RunDeleteFunction("DELETE_MM_BOM", bomNumber);
        }

        public string DeleteMM_RECIPE(decimal recipeNumber)
        {
            return RunDeleteFunction("DELETE_MM_RECIPE", recipeNumber);
        }

        public string DeletePM_PROCESS_SEGMENT(decimal segmentNumber)
        {
            return RunDeleteFunction("DELETE_PM_PROCESS_SEGMENT", segmentNumber);
        }

        public string DeletePDM_PRODCUTION_ROUTE(decimal routeNumber)
        {
            return RunDeleteFunction("DELETE_PDM_PRODUCTION_ROUTE", routeNumber);
        }

        public string DeletePDM_PRODUCT_SEGMENT(decimal segmentNumber)
        {
            return RunDeleteFunction("DELETE_PDM_PRODUCT_SEGMENT", segmentNumber);
        }

        public string DeletePO_SEGMENT(decimal segmentNumber)
        {
            return RunDeleteFunction("DELETE_PO_SEGMENT", segmentNumber);
        }

        public string DeletePPA_CALENDAR(decimal calendarNumber)
        {
            return RunDeleteFunction("DELETE_PPA_CALENDAR", calendarNumber);
        }

        public string DeleteQC_STANDARD(decimal standardNumber)
        {
            return RunDeleteFunction("DELETE_QC_STANDARD", standardNumber);
        }

        public string DeleteQC_INSP_ORDER(decimal orderNumber)
        {
            return RunDeleteFunction("DELETE_QC_INSP_ORDER", orderNumber);
        }

        public string DeleteSTF_STAFF(decimal staffNumber)
        {
            return RunDeleteFunction("DELETE_STF_STAFF", staffNumber);
        }

        /// <summary>
        /// Runs a delete function of the schema: Y when the master row existed, N when not.
        /// </summary>
        private string RunDeleteFunction(string functionName, decimal number)
        {
            // The function name is spliced into the SQL text because identifiers cannot be
            // parameters, so it must be one of the fixed names above; only the number travels as a
            // parameter.
            return Database.SqlQuery<string>("SELECT " + functionName + "({0})", number).Single();
        }
    }
}
