/*
 * Tracks USER_SESSION through the highest SESSION_ID. A plain data request must add exactly one
 * session and mark it unregistered. $metadata must add none. After two entity deletes, no session
 * newer than the starting point may be left open.
 */
using System;
using System.Net.Http;
using Xunit;

namespace PrilaRo.Mes.DBMServer.Tests
{
    /// <summary>
    /// Each request registers its user's session in the database and unregisters it after,
    /// a changeset's as well; $metadata registers none.
    /// </summary>
    public class SessionTests
    {
        /// <summary>
        /// COALESCE gives 0 on an empty table, so the first session counts as 1.
        /// </summary>
        private const string LastSession = "SELECT COALESCE(MAX(\"SESSION_ID\"), 0) FROM \"USER_SESSION\"";

        [Fact]
        public void RequestRegistersAndUnregistersItsSession()
        {
            int before = Convert.ToInt32(Backend.Sql(LastSession));

            Backend.Get("CustomEntitiesDataService.svc/GetSequenceNextValue?sequenceName='USER_SEQ_NO'");
            int afterRequest = Convert.ToInt32(Backend.Sql(LastSession));
            Backend.Get("PPEntitiesDataService.svc/$metadata");
            int afterMetadata = Convert.ToInt32(Backend.Sql(LastSession));
            // A delete saves a changeset, which registers a session of its own.
            object userFile = Backend.Sql("INSERT INTO \"USER_FILE\" VALUES (nextval('SYS_SEQ_NO'), 'id', 'session.txt') RETURNING \"FILE_NO\"");
            object image = Backend.Sql("INSERT INTO \"QC_INSP_ORDER_IMAGE\" VALUES (nextval('SYS_SEQ_NO'), 'id', 'session.png', 1) RETURNING \"FILE_NO\"");
            HttpResponseMessage userFileDeleted = Backend.Send(HttpMethod.Delete, "CustomEntitiesDataService.svc/USER_FILE(" + userFile + ")");
            HttpResponseMessage imageDeleted = Backend.Send(HttpMethod.Delete, "PPEntitiesDataService.svc/QC_INSP_ORDER_IMAGE(" + image + ")");

            // Exactly one session is added per data request.
            Assert.Equal(before + 1, afterRequest);
            // The request's session has an UNREGISTERED_AT time once the answer has arrived.
            Assert.Equal(1L, Backend.Sql("SELECT COUNT(*) FROM \"USER_SESSION\" WHERE \"SESSION_ID\" = @p0 AND \"UNREGISTERED_AT\" IS NOT NULL", afterRequest));
            Assert.Equal(afterRequest, afterMetadata);
            Assert.Equal(204, (int)userFileDeleted.StatusCode);
            Assert.Equal(204, (int)imageDeleted.StatusCode);
            // This covers every session since the start, including those of both deletes'
            // changesets, so none may still be registered.
            Assert.Equal(0L, Backend.Sql("SELECT COUNT(*) FROM \"USER_SESSION\" WHERE \"SESSION_ID\" > @p0 AND \"UNREGISTERED_AT\" IS NULL", before));
        }
    }
}
