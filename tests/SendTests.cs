/*
 * Tests the report life cycle: WAITING after Build, SEND while in flight, then DONE or CANCELED,
 * each with a Result status and message. The cases cover a server error answer, an oversized
 * report, a port with nothing listening, and a second send followed by a cancel while the server
 * holds its answer. Each test points HttpClient.DefaultProxy at its own endpoint, which is why the
 * tests run one at a time.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace GameOpsReporter.Tests
{
    public class SendTests
    {
        private static ErrorReport.Builder Builder()
        {
            // IDs and title are set explicitly, so the contents of the config file do not matter
            // here.
            return new ErrorReport.Builder().SetAsanaIDs("w1", "p1").SetTitle("Crash");
        }

        [Fact]
        public async Task SendGivesServerAnswer()
        {
            using (var server = new ReportListener(HttpStatusCode.InternalServerError, "server fault"))
            {
                var report = Builder().Build();
                Assert.Equal(ReportState.WAITING, report.State);
                report.Send();
                await ReportListener.WhileSending(report);

                Assert.Equal(ReportState.DONE, report.State);
                // An error answer still ends in DONE, and Result carries the server's own status
                // and body.
                Assert.Equal(HttpStatusCode.InternalServerError, report.Result.status);
                Assert.Equal("server fault", report.Result.message);
            }
        }

        [Fact]
        public async Task OversizeIsNotPosted()
        {
            using (var server = new ReportListener())
            {
                // A 40,000,000-character file together with the rest of the JSON is expected to
                // exceed the 40 MB limit.
                var report = await ReportListener.Send(Builder().AttachFile("big.txt", new string('a', 40000000)));

                Assert.Equal(ReportState.DONE, report.State);
                Assert.Equal(HttpStatusCode.BadRequest, report.Result.status);
                Assert.Equal("Report exceed max size of 40MB", report.Result.message);
                // The size check fails before any request is made, so the listener records
                // nothing.
                Assert.Empty(server.Received);
            }
        }

        [Fact]
        public async Task NoServer()
        {
            // Nothing listens on the free port, so the connection is refused. The test expects
            // that to end in DONE with BadRequest and the error text.
            HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + ReportListener.FreePort());
            var report = await ReportListener.Send(Builder());

            Assert.Equal(ReportState.DONE, report.State);
            Assert.Equal(HttpStatusCode.BadRequest, report.Result.status);
            Assert.Contains("refused", report.Result.message);
        }

        [Fact]
        public async Task SendAgainOrCancelWhileServerHolds()
        {
            var hold = new TaskCompletionSource<bool>();
            using (var server = new ReportListener(hold: hold.Task))
            {
                var report = Builder().Build();
                report.Send();
                // Wait up to 200 × 20 ms = 4 s for the first, held request to reach the listener.
                for (var i = 0; server.Received.Count == 0 && i < 200; i++)
                {
                    await Task.Delay(20);
                }
                // The send that a new Send cancels must not mark the new one CANCELED.
                report.Send();
                // The server still holds its answer, so after a second the report must still be in
                // flight.
                await Task.Delay(1000);
                Assert.Equal(ReportState.SEND, report.State);
                // Cancelling during the held send is expected to end in CANCELED with a BadRequest
                // result.
                report.Cancel();
                await ReportListener.WhileSending(report);
                // Releasing the hold lets the listener answer and its loop continue after the
                // cancel.
                hold.SetResult(true);

                Assert.Equal(ReportState.CANCELED, report.State);
                Assert.Equal(HttpStatusCode.BadRequest, report.Result.status);
            }
        }
    }
}
