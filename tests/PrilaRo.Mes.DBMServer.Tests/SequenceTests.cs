/*
 * Calls the sequence operations of both data services. One test checks that single and batched
 * next values are consecutive. The other checks that an empty name, a zero count and an unknown
 * sequence answer 500 with the service's message and no inner error.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrilaRo.Mes.DBMServer.Tests
{
    /// <summary>
    /// Sequence numbers from both data services.
    /// </summary>
    public class SequenceTests
    {
        [Theory]
        [InlineData("PPEntitiesDataService.svc", "PO_SEQ_NO")]
        [InlineData("CustomEntitiesDataService.svc", "USER_SEQ_NO")]
        public void NextValuesFollowEachOther(string service, string sequenceName)
        {
            // The sequence name goes in single quotes, as an OData string literal in the query.
            decimal first = JToken.Parse(Backend.Get(service + "/GetSequenceNextValue?sequenceName='" + sequenceName + "'")).Value<decimal>();
            decimal second = JToken.Parse(Backend.Get(service + "/GetSequenceNextValue?sequenceName='" + sequenceName + "'")).Value<decimal>();
            decimal[] values = JArray.Parse(Backend.Get(service + "/GetSequenceNextValues?sequenceName='" + sequenceName + "'&count=3")).ToObject<decimal[]>();

            // Consecutive values hold only while no other caller takes from the sequence; the
            // assembly turns off parallel test runs.
            Assert.Equal(first + 1, second);
            // Three values after "second" come back in order as one array.
            Assert.Equal(new[] { second + 1, second + 2, second + 3 }, values);
        }

        [Theory]
        [InlineData("PPEntitiesDataService.svc")]
        [InlineData("CustomEntitiesDataService.svc")]
        public void BadArgumentsAnswerTheServiceMessage(string service)
        {
            var emptyName = Backend.GetError(service + "/GetSequenceNextValue?sequenceName=''");
            var zeroCount = Backend.GetError(service + "/GetSequenceNextValues?sequenceName='PO_SEQ_NO'&count=0");
            HttpResponseMessage unknownSequence = Backend.Send(HttpMethod.Get, service + "/GetSequenceNextValue?sequenceName='NO_SUCH_SEQ'");
            JToken unknownSequenceError = JObject.Parse(unknownSequence.Content.ReadAsStringAsync().Result)["error"];

            Assert.Equal(500, emptyName.Item1);
            Assert.Contains("sequenceName", emptyName.Item2);
            Assert.Equal(500, zeroCount.Item1);
            Assert.Contains("count", zeroCount.Item2);
            Assert.Equal(500, (int)unknownSequence.StatusCode);
            // The message names the sequence in lowercase, and innererror is null, so no exception
            // details are sent to the client.
            Assert.Contains("no_such_seq", (string)unknownSequenceError["message"]);
            Assert.Equal(JTokenType.Null, unknownSequenceError["innererror"].Type);
        }
    }
}
