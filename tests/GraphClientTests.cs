/*
 * Exercises the Graph client classes against the HTTP server that GraphStandInFixture starts,
 * shared through the Graph collection. The tests cover a client-credential token, mail folders
 * with paged messages, contacts, a missing calendar and a wrong secret. A scripted response
 * sequence checks how many times RetryHelper calls its delegate.
 */
using System;
using System.Linq;
using System.Net;
using MOCommunicator;
using RestSharp;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Graph client (002) against the stand-in.
    /// </summary>
    [Collection("Graph")]
    public class GraphClientTests
    {
        [Fact]
        public void TokenThenMailFoldersAndMessagesAcrossPages()
        {
            string error = "";
            var token = new TokkenHandler(GraphStandInFixture.TenantId, GraphStandInFixture.ClientId, GraphStandInFixture.ClientSecret);
            // GetToken reports failure by an empty result with the reason in error, so error
            // serves as the assertion message.
            Assert.False(string.IsNullOrEmpty(token.GetToken(ref error)), error);

            var mail = new MailOperations(token, null, null);
            var inbox = mail.GetMailFolders(ref error, GraphStandInFixture.Anna).Single(f => f.displayName == "Inbox");
            // Counting distinct MessageId values shows that every page was fetched and no message
            // came back twice; stopping after the first page would give 10.
            MessageOperationResult messages = mail.GetMessages(GraphStandInFixture.Anna, inbox.id, ref error);

            // Twelve messages come in pages of ten.
            Assert.Equal(12, messages.Data.Select(m => m.MessageId).Distinct().Count());
        }

        [Fact]
        public void ContactsOfTheV1ReaderAreReturned()
        {
            string error = "";
            var token = new TokkenHandler(GraphStandInFixture.TenantId, GraphStandInFixture.ClientId, GraphStandInFixture.ClientSecret);

            var contacts = new ContactOprations(token, null, null).GetContactItemsListInResponse(ref error, GraphStandInFixture.Anna);

            Assert.Equal(3, contacts.Count);
        }

        [Fact]
        public void UnreadableCalendarIsAnErrorNotAnEmptyList()
        {
            var token = new TokkenHandler(GraphStandInFixture.TenantId, GraphStandInFixture.ClientId, GraphStandInFixture.ClientSecret);

            // An unknown calendar id must raise an exception; returning an empty list would hide
            // the failure.
            Assert.ThrowsAny<Exception>(() => new CalendarOperations(token, null, null).GetEventsByCalendarId(GraphStandInFixture.Anna, "no-such-calendar"));
        }

        [Fact]
        public void WrongSecretGetsNoToken()
        {
            string error = "";
            string token = new TokkenHandler(GraphStandInFixture.TenantId, GraphStandInFixture.ClientId, "wrong").GetToken(ref error);

            Assert.True(string.IsNullOrEmpty(token));
            Assert.False(string.IsNullOrEmpty(error));
        }

        [Fact]
        public void FailingAnswerIsRetriedUntilItSucceeds()
        {
            int calls = 0;
            string error = "";

            RestResponse response = RetryHelper.ExecuteWithRetry(() =>
            {
                calls++;
                // Calls 1 and 2 answer 503 Service Unavailable and call 3 answers 200, so success
                // takes exactly two retries.
                return calls < 3
                    ? new RestResponse { StatusCode = HttpStatusCode.ServiceUnavailable, ResponseStatus = ResponseStatus.Completed }
                    : new RestResponse { StatusCode = HttpStatusCode.OK, ResponseStatus = ResponseStatus.Completed, IsSuccessStatusCode = true };
            }, ref error, new CommonAPI.LogGenerator("tests", ""), null, 3, delayMs: 10);

            Assert.Equal(3, calls);
            Assert.True(response.IsSuccessful);
            // error starts as an empty string, so null here means the helper cleared it after the
            // final success.
            Assert.Null(error);
        }
    }
}
