/*
 * Fakes the report server for the tests. It points HttpClient.DefaultProxy at a local
 * HttpListener, so report requests arrive here whatever their target URL. Each request body is
 * stored in Received as a JObject. Each request gets the status and text given to the constructor,
 * sent only once the optional hold task completes. The static Send and WhileSending helpers build
 * and send a report and poll its State, so tests read results only after sending has ended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using GameOpsReporter;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests share HttpClient.DefaultProxy and the Resources folder beside the test program.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GameOpsReporter.Tests
{
    /// <summary>
    /// Answers on 127.0.0.1 the proxy-form requests that ErrorSender makes once
    /// HttpClient.DefaultProxy points here; holds each answer until <c>hold</c> completes.
    /// </summary>
    public sealed class ReportListener : IDisposable
    {
        /// <summary>
        /// Each request body is added before its answer is sent. A test can therefore see a request
        /// while the answer is still held.
        /// </summary>
        public readonly List<JObject> Received = new List<JObject>();
        private readonly HttpListener listener = new HttpListener();

        public ReportListener(HttpStatusCode status = HttpStatusCode.OK, string answer = "created", Task hold = null)
        {
            // Binding port 0 makes the system pick an unused port. The port is released right away
            // so HttpListener can take it.
            var port = FreePort();
            // The + host matches any host name, which requests in proxy form need because they
            // carry the real server's address.
            listener.Prefixes.Add("http://+:" + port + "/");
            listener.Start();
            // Every later HttpClient default request goes through this listener until another
            // ReportListener or test replaces the proxy.
            HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + port);
            // The answer loop runs in the background, so the constructor returns at once.
            _ = Answer(status, answer, hold ?? Task.CompletedTask);
        }

        public static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        /// <summary>
        /// Builds, sends and waits (10 s at most) while the report is in flight.
        /// </summary>
        public static async Task<ErrorReport> Send(ErrorReport.Builder builder)
        {
            var report = builder.Build();
            report.Send();
            await WhileSending(report);
            return report;
        }

        public static async Task WhileSending(ErrorReport report)
        {
            // 200 rounds of 50 ms is the 10 s cap. The loop leaves early once the state is no
            // longer SEND.
            for (var i = 0; report.State == ReportState.SEND && i < 200; i++)
            {
                await Task.Delay(50);
            }
        }

        private async Task Answer(HttpStatusCode status, string answer, Task hold)
        {
            // The loop ends once Dispose closes the listener.
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    Received.Add(JObject.Parse(await reader.ReadToEndAsync()));
                }
                // When no hold was given this is a completed task and the answer goes out at once.
                await hold;
                context.Response.StatusCode = (int)status;
                // Disposing the writer closes the output stream, which ends the response.
                using (var writer = new StreamWriter(context.Response.OutputStream))
                {
                    await writer.WriteAsync(answer);
                }
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
