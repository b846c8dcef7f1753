using System;
using Xunit;

namespace PrilaRo.Mes.DBMServer.Tests
{
    /// <summary>
    /// J6: each request registers its user's session in the database and unregisters it after;
    /// $metadata registers none.
    /// </summary>
    public class SessionTests
    {
        private const string LastSession = "SELECT COALESCE(MAX(\"SESSION_ID\"), 0) FROM \"USER_SESSION\"";

        [Fact]
        public void RequestRegistersAndUnregistersItsSession()
        {
            int before = Convert.ToInt32(Backend.Sql(LastSession));

            Backend.Get("CustomEntitiesDataService.svc/GetSequenceNextValue?sequenceName='USER_SEQ_NO'");
            int afterRequest = Convert.ToInt32(Backend.Sql(LastSession));
            Backend.Get("PPEntitiesDataService.svc/$metadata");

            Assert.Equal(before + 1, afterRequest);
            Assert.Equal(1L, Backend.Sql("SELECT COUNT(*) FROM \"USER_SESSION\" WHERE \"SESSION_ID\" = @p0 AND \"UNREGISTERED_AT\" IS NOT NULL", afterRequest));
            Assert.Equal(afterRequest, Convert.ToInt32(Backend.Sql(LastSession)));
        }
    }
}
