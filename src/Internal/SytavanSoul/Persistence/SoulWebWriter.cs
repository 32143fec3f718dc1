using System;
using System.Net.Http;
using System.Net.Http.Headers;
using RennoVex.Utils;

namespace RennoVex.Internal.SytavanSoul.Persistence
{
    /// <summary>
    /// Stores the robot's soul on the soul web service (HTTP PUT of the raw soul). The call is synchronous;
    /// with no service set it is skipped with a warning, a failed call is logged as an error.
    /// </summary>
    internal class SoulWebWriter
    {
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

        private readonly IRobot _robot;
        private readonly HttpClient _httpClient;

        public SoulWebWriter(IRobot robot)
        {
            _robot = robot;
            _httpClient = new HttpClient();
            _httpClient.Timeout = RequestTimeout;
        }

        public void WriteSoul(byte[] rawSoul)
        {
            string url = SoulWebUrl.GetSoulUrl(_robot);
            if (url == null)
            {
                DLog.Warn("SoulWebWriter: no soul web service ({0} not set), soul not written", SoulWebUrl.RootUrlVariable);
                return;
            }

            try
            {
                ByteArrayContent content = new ByteArrayContent(rawSoul);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                using (HttpResponseMessage response = _httpClient.PutAsync(url, content).GetAwaiter().GetResult())
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        DLog.Error("SoulWebWriter: PUT {0} failed: {1}", url, (int)response.StatusCode);
                    }
                }
            }
            catch (Exception e)
            {
                DLog.Error("SoulWebWriter: PUT {0} failed: {1}", url, e.Message);
            }
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
