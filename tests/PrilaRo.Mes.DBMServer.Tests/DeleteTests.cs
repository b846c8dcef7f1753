/*
 * Checks each cascade delete of PPEntitiesDataService. Each case seeds a master row and, if the
 * case names one, two detail rows sharing a fresh key. It then calls the delete operation twice
 * and once with 0. The first call answers "Y" and the second "N", since nothing is left to delete.
 * Zero is refused with a 500 whose message ends with the parameter name. Afterwards no row with
 * the key may remain in either table.
 */
using System;
using Xunit;

namespace PrilaRo.Mes.DBMServer.Tests
{
    /// <summary>
    /// The cascade deletes of PPEntitiesDataService.
    /// </summary>
    public class DeleteTests
    {
        [Theory]
        [InlineData("DeleteMM_BOM", "bomNumber", "BOM_NO", "MM_BOM", "MM_BOM_LIST")]
        [InlineData("DeleteMM_RECIPE", "recipeNumber", "RECIPE_NO", "MM_RECIPE", "MM_RECIPE_GROUP")]
        [InlineData("DeletePM_PROCESS_SEGMENT", "segmentNumber", "SEGMENT_NO", "PM_PROCESS_SEGMENT", null)]
        [InlineData("DeletePDM_PRODCUTION_ROUTE", "routeNumber", "ROUTE_NO", "PDM_PRODUCTION_ROUTE", null)]
        [InlineData("DeletePDM_PRODUCT_SEGMENT", "segmentNumber", "SEGMENT_NO", "PDM_PRODUCT_SEGMENT", null)]
        [InlineData("DeletePO_SEGMENT", "segmentNumber", "SEGMENT_NO", "PO_SEGMENT", null)]
        [InlineData("DeletePPA_CALENDAR", "calendarNumber", "CALENDAR_NO", "PPA_CALENDAR", null)]
        [InlineData("DeleteQC_STANDARD", "standardNumber", "STANDARD_NO", "QC_STANDARD", "QC_STANDARD_DETAIL")]
        [InlineData("DeleteQC_INSP_ORDER", "orderNumber", "ORDER_NO", "QC_INSP_ORDER", "QC_INSP_ORDER_IMAGE")]
        [InlineData("DeleteSTF_STAFF", "staffNumber", "STAFF_NO", "STF_STAFF", null)]
        public void DeleteRemovesTheMasterAndItsRows(string operation, string parameter, string keyColumn, string master, string rows)
        {
            // A fresh value from SYS_SEQ_NO keeps this case's rows apart from earlier runs and
            // other data.
            decimal number = Convert.ToDecimal(Backend.Sql("SELECT nextval('SYS_SEQ_NO')"));
            // Identifiers are quoted because the tables and columns use uppercase names; only the
            // key column is set.
            Backend.Sql(string.Format("INSERT INTO \"{0}\" (\"{1}\") VALUES (@p0)", master, keyColumn), number);
            if (rows == "QC_INSP_ORDER_IMAGE")
            {
                // The image table is filled positionally, with the same number as FILE_NO and as
                // ORDER_NO, the key column of this case.
                Backend.Sql("INSERT INTO \"QC_INSP_ORDER_IMAGE\" VALUES (@p0, 'id', 'order.png', @p0)", number);
            }
            else if (rows != null)
            {
                // Two detail rows with the same key show that the delete removes all of them, not
                // just one.
                Backend.Sql(string.Format("INSERT INTO \"{0}\" (\"{1}\") VALUES (@p0), (@p0)", rows, keyColumn), number);
            }
            string call = "PPEntitiesDataService.svc/" + operation + "?" + parameter + "=";

            // The "M" suffix writes the number as a decimal literal; the second call below uses
            // the bare number.
            string first = Backend.Get(call + number + "M");
            string second = Backend.Get(call + number);
            var zero = Backend.GetError(call + "0");

            Assert.Equal("\"Y\"", first);
            Assert.Equal("\"N\"", second);
            // When there is no detail table, the master table is simply checked twice.
            foreach (string table in new[] { master, rows ?? master })
            {
                Assert.Equal(0L, Backend.Sql(string.Format("SELECT COUNT(*) FROM \"{0}\" WHERE \"{1}\" = @p0", table, keyColumn), number));
            }
            Assert.Equal(500, zero.Item1);
            Assert.EndsWith(parameter, zero.Item2);
        }
    }
}
