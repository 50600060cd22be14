/*
 * Immutable pair of HTTP status and response text or error message from one send.
 */
using System.Net;

namespace GameOpsReporter
{
    public class HttpResult
    {
        public readonly HttpStatusCode status;
        public readonly string message;
    
        public HttpResult(HttpStatusCode status, string message)
        {
            this.status = status;
            this.message = message;
        }
    }
}
