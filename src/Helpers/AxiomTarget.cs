/*
 * Sends each NLog event to a remote log-ingestion HTTP endpoint as a JSON array holding one entry.
 * NLog calls InitializeTarget first, which refuses to start without a dataset name and an API
 * token. After that, each Write hands the event to WriteToRemoteHost, which renders the layout,
 * builds the entry and posts it with a bearer token. Exceptions from sending are caught and
 * dropped in both methods. A non-success reply is only printed to the console, so logging does not
 * raise errors back to the caller.
 */
using Microsoft.VisualBasic;
using NLog;
using NLog.Common;
using NLog.Config;
using NLog.Targets;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Alessandria.Helpers
{
    /// <summary>
    /// The attribute registers this class under the target type name used in NLog configuration;
    /// NLog fills DatasetName and ApiKeyToken from configuration attributes of the same names.
    /// </summary>
    [Target("Axiom")]
    public sealed class AxiomTarget : TargetWithLayout
    {
        public string DatasetName { get; set; }
        public string ApiKeyToken { get; set; }

        protected override void InitializeTarget()
        {
            base.InitializeTarget();
            // Empty strings are refused just like null, and the exception stops the target from
            // being initialized.
            if (string.IsNullOrEmpty(this.DatasetName))
            {
                throw new ArgumentNullException("DatasetName", "'DatasetName' is required");
            }
            if (string.IsNullOrEmpty(this.ApiKeyToken))
            {
                throw new ArgumentNullException("ApiKeyToken", "'ApiKeyToken' is required");
            }
        }

        /// <summary>
        /// Because the method is async void, NLog gets control back at the first await, while the
        /// post is still running; this catch covers what is thrown before that point.
        /// </summary>
        protected override async void Write(LogEventInfo logEvent)
        {
            try
            {
                await WriteToRemoteHost(logEvent);
            }
            catch
            {
                // Ignora errori interni
            }
        }

        private async Task WriteToRemoteHost(LogEventInfo logEvent)
        {
            try
            {
                var apiUrl = $"https://api.axiom.co/v1/datasets/{this.DatasetName}/ingest";
                using (var client = new HttpClient())
                {
                    var logMessage = RenderLogEvent(Layout, logEvent);
                    
                    // The body is an array even for one event. _time is the moment of sending in
                    // round-trip ISO 8601 format, not logEvent.TimeStamp.
                    var logEntry = new[]
                    {
                        new
                        {
                            host = Environment.MachineName,
                            _time = $"{DateTimeOffset.UtcNow:o}",
                            level = logEvent.Level.ToString(),
                            message = logMessage,
                        }
                    };
                    var jsonData = JsonSerializer.Serialize(logEntry);
                    var content = new StringContent(jsonData, Encoding.UTF8, "application/json");

                    // Impostare l'intestazione di autorizzazione
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.ApiKeyToken);

                    var response = await client.PostAsync(apiUrl, content);

                    // A failed reply is not retried; its status and body go only to the console.
                    if (!response.IsSuccessStatusCode)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        Console.WriteLine($"Failed to send log: {response.StatusCode}\n{responseContent}");
                    }
                }
            }
            catch
            {
                // Ignora errori interni
            }
        }
    }
}
