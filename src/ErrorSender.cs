/*
 * Posts one report as JSON to a fixed endpoint and wraps the outcome in an HttpResult. The report
 * is serialized first and its UTF-8 size is checked against a limit. Each call then uses its own
 * HttpClient for one POST that honors the caller's token. Any exception, including cancellation,
 * comes back as BadRequest with the exception message instead of being thrown.
 */
using System;
using System.Net;
using System.Net.Http;          
using System.Threading.Tasks;
using System.Threading;
using System.Text;
using JsonUtility = UnityEngine.JsonUtility;

namespace GameOpsReporter
{
    public class ErrorSender
    {
        private const string ADDRESS = "http://bugs.reports.example/error-reporter/GameOpsReporter";
        private const int MAX_REQUEST_MB_SIZE = 40;
        
        /// <summary>
        /// Send the report with the given data
        /// </summary>
        public async Task<HttpResult> SendErrorReport(DTO.ErrorData errorData, CancellationToken cancellationToken)
        {
            var message = string.Empty;
            var code = HttpStatusCode.BadRequest;
            try
            {
                var json = JsonUtility.ToJson(errorData);
                var size = Encoding.UTF8.GetByteCount(json);
                
                // The limit uses decimal megabytes: 40 * 1000000 = 40,000,000 bytes of UTF-8 JSON.
                if (size > MAX_REQUEST_MB_SIZE * 1000000)
                {
                    throw new Exception("Report exceed max size of " + MAX_REQUEST_MB_SIZE + "MB");
                }
                
                var httpContent = new StringContent(json, Encoding.UTF8, "application/json");
                
                using (var httpClient = new HttpClient())
                {
                    var httpResponse = await httpClient.PostAsync(ADDRESS, httpContent, cancellationToken);
                    // Without response content the result keeps BadRequest and an empty message,
                    // even if the server answered.
                    if (httpResponse.Content != null)
                    {
                        code = httpResponse.StatusCode;
                        message = await httpResponse.Content.ReadAsStringAsync();
                    }
                    httpResponse.Dispose();
                }
            }
            catch (Exception e)
            {
                // Size overflow, network failures and cancellation all reach here, so callers tell
                // them apart only by message.
                code = HttpStatusCode.BadRequest;
                message = e.Message;
            }
            
            return new HttpResult(code, message);
        }
    }
}
