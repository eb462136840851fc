using System.Net.Http;

namespace BrameRen.Utils;

/// <summary>
/// The one HttpClient the services share, so connections to the update and news servers are
/// pooled instead of opened per request.
/// </summary>
public static class Http
{
    public static HttpClient Client { get; } = new(new ServerOverrideHandler(new HttpClientHandler()));

    /// <summary>
    /// When BRAMEREN_SERVER holds a base address, every request keeps its path and query but goes
    /// there, so a local server can stand in for the hosts written in the services.
    /// </summary>
    private sealed class ServerOverrideHandler(HttpMessageHandler innerHandler) : DelegatingHandler(innerHandler)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Read on every request, so setting the variable after the first request still counts.
            var server = Environment.GetEnvironmentVariable("BRAMEREN_SERVER");
            if (!string.IsNullOrEmpty(server) && request.RequestUri is { } uri)
                request.RequestUri = new Uri(new Uri(server), uri.PathAndQuery);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
