using System;
using System.Net.Http;
using RennoVex.Internal.SytavanSoul.SoulRepresentation;
using RennoVex.Utils;

namespace RennoVex.Internal.SytavanSoul.Persistence
{
    internal delegate void SoulFetchedFromWebHandler(Soul soul);

    /// <summary>
    /// Fetches the robot's soul from the soul web service (HTTP GET of the raw soul). The call is synchronous, so
    /// SoulFetchedFromWeb is raised on the caller's (Unity main) thread before ReadSoul returns; it hands back null
    /// when no service is set or the call fails.
    /// </summary>
    internal class SoulWebReader
    {
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

        private readonly IRobot _robot;
        private readonly HttpClient _httpClient;

        public event SoulFetchedFromWebHandler SoulFetchedFromWeb
        {
            add { _soulFetchedFromWebInvoker += value; }
            remove { _soulFetchedFromWebInvoker -= value; }
        }

        private SoulFetchedFromWebHandler _soulFetchedFromWebInvoker;

        public SoulWebReader(IRobot robot)
        {
            _robot = robot;
            _httpClient = new HttpClient();
            _httpClient.Timeout = RequestTimeout;
        }

        public void ReadSoul()
        {
            Soul soul = FetchSoul();
            if (_soulFetchedFromWebInvoker != null) _soulFetchedFromWebInvoker(soul);
        }

        public void Dispose()
        {
            _httpClient.Dispose();
            _soulFetchedFromWebInvoker = null;
        }

        private Soul FetchSoul()
        {
            string url = SoulWebUrl.GetSoulUrl(_robot);
            if (url == null)
            {
                DLog.Warn("SoulWebReader: no soul web service ({0} not set), no soul fetched", SoulWebUrl.RootUrlVariable);
                return null;
            }

            try
            {
                using (HttpResponseMessage response = _httpClient.GetAsync(url).GetAwaiter().GetResult())
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        DLog.Error("SoulWebReader: GET {0} failed: {1}", url, (int)response.StatusCode);
                        return null;
                    }
                    return new Soul(response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
                }
            }
            catch (Exception e)
            {
                DLog.Error("SoulWebReader: GET {0} failed: {1}", url, e.Message);
                return null;
            }
        }
    }
}
