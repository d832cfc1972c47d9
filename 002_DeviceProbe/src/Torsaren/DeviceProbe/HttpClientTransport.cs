/*
 * Sends the session's ApiRequest objects through HttpClient and reports every outcome as a
 * TransportResponse passed to a callback, never as a thrown exception. Configure builds a new
 * client and base URI under a lock. Each Send starts a detached async call that copies the client,
 * base URI and current cancellation token under that same lock. Abort cancels only the requests
 * holding the current token and installs a fresh source, so later sends still run. Dispose cancels
 * for good and releases the client.
 */
using System.Net.Http;
using System.Text;
using Torsaren.Crestron.Core;

namespace Torsaren.DeviceProbe;

internal sealed class HttpClientTransport : ITransport, IDisposable
{
    private readonly object sync = new();
    /// <summary>
    /// Replaced on every Abort; each request keeps the token it captured when it started.
    /// </summary>
    private CancellationTokenSource abortSource = new();
    private HttpClient? client;
    private Uri? baseUri;
    private bool disposed;

    public void Configure(string endpoint, bool useHttps, bool allowSelfSigned)
    {
        if (string.IsNullOrWhiteSpace(endpoint)) throw new ArgumentException("Endpoint is required.");
        string normalized = endpoint.Trim().TrimEnd('/');
        // A bare host gets a scheme prefix chosen by useHttps.
        if (!normalized.Contains("://", StringComparison.Ordinal)) normalized = (useHttps ? "https://" : "http://") + normalized;
        var target = new Uri(normalized, UriKind.Absolute);
        // With useHttps, an http endpoint is switched to https. A default port becomes -1 so
        // https's own default applies, while an explicit port such as 8080 is kept.
        if (useHttps && target.Scheme != Uri.UriSchemeHttps)
            target = new UriBuilder(target) { Scheme = Uri.UriSchemeHttps, Port = target.IsDefaultPort ? -1 : target.Port }.Uri;
        var handler = new HttpClientHandler();
        if (allowSelfSigned) handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        lock (sync)
        {
            client?.Dispose();
            // A 10-second limit per request; hitting it surfaces as TaskCanceledException.
            client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
            baseUri = target;
        }
    }

    public void Send(ApiRequest request, TransportCallback callback)
    {
        _ = SendAsync(request, callback);
    }

    private async Task SendAsync(ApiRequest request, TransportCallback callback)
    {
        var result = new TransportResponse();
        CancellationToken token = default;
        try
        {
            HttpClient httpClient;
            Uri root;
            lock (sync)
            {
                // Sending before Configure reports the error through the callback instead of
                // throwing to the caller.
                httpClient = client ?? throw new InvalidOperationException("Transport is not configured.");
                root = baseUri!;
                token = abortSource.Token;
            }
            // A leading slash makes the path absolute against the base, so base path /x with "api"
            // resolves to /api, not /x/api.
            var target = new Uri(root, request.Path.StartsWith("/", StringComparison.Ordinal)
                ? request.Path : "/" + request.Path);
            using var message = new HttpRequestMessage(new HttpMethod(request.Method ?? "GET"), target);
            if (!string.IsNullOrEmpty(request.Body))
                message.Content = new StringContent(request.Body, Encoding.UTF8,
                    request.ContentType ?? "application/json");
            foreach (var header in request.Headers)
            {
                // Headers the request collection rejects, such as content headers, are retried on
                // the content; with no body they are dropped.
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            using var response = await httpClient.SendAsync(message, token).ConfigureAwait(false);
            result.StatusCode = (int)response.StatusCode;
            result.Body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        }
        catch (TaskCanceledException ex)
        {
            // Cancellation from the abort token leaves TimedOut false; any other cancellation,
            // such as the client timeout, sets it true.
            result.TimedOut = !token.IsCancellationRequested;
            result.ErrorMessage = SafeMessage(ex.Message);
        }
        catch (HttpRequestException ex)
        {
            result.TlsFailure = ex.HttpRequestError == HttpRequestError.SecureConnectionError;
            result.ErrorMessage = SafeMessage(ex.Message);
        }
        catch (Exception ex)
        {
            result.ErrorMessage = SafeMessage(ex.Message);
        }
        // Runs once per send on whatever thread finished the work, after every exception path.
        callback(result);
    }

    public void Abort()
    {
        lock (sync)
        {
            if (disposed) return;
            abortSource.Cancel();
            abortSource.Dispose();
            // A fresh source means requests sent after an abort are not cancelled at once.
            abortSource = new CancellationTokenSource();
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            // Repeated calls do nothing; after disposal, Abort returns early too.
            if (disposed) return;
            disposed = true;
            abortSource.Cancel();
            abortSource.Dispose();
            client?.Dispose();
            client = null;
        }
    }

    /// <summary>
    /// Caps error text at 256 characters.
    /// </summary>
    private static string SafeMessage(string value) =>
        string.IsNullOrEmpty(value) ? string.Empty : (value.Length <= 256 ? value : value[..256]);
}
