/*
 * Sends GET requests through one shared HttpClient, passing the caller's cancellation token
 * through, and releases that client on Dispose.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Lormevia.Common
{
    /// <summary>
    /// HTTP client for the maker's web services.
    /// </summary>
    public sealed class WebApiClient : IDisposable
    {
        /// <summary>
        /// A request that takes longer than 30 seconds fails with a timeout.
        /// </summary>
        private readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public Task<HttpResponseMessage> GetAsync(Uri uri, CancellationToken cancel) => _client.GetAsync(uri, cancel);

        public void Dispose() => _client.Dispose();
    }
}
