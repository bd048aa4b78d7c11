/*
 * Sends license activation, refresh and deactivation requests as JSON POSTs to fixed paths under
 * an HTTPS origin, and turns each outcome into a LicenseApiResult with a status and a user-facing
 * message. The three public methods differ only in action name, body and whether a token is
 * expected, and they share one SendAsync path. Transport failures, timeouts, oversized bodies and
 * unreadable JSON all become Unavailable results rather than exceptions, while cancellation
 * requested by the caller still propagates.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Selvedor.Services;

/// <summary>Interprets the fixed Selvedor licensing endpoints.</summary>
public sealed class LicenseClient : ILicenseClient
{
    /// <summary>
    /// Used for every request; this class never disposes it.
    /// </summary>
    private readonly HttpClient _client;
    private readonly Uri _origin;

    public LicenseClient(HttpClient client, Uri origin)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(origin);
        // Rejects relative URIs, any scheme other than https, and origins carrying user info, so
        // requests and keys only go to an HTTPS host.
        if (!origin.IsAbsoluteUri || origin.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(origin.UserInfo))
        {
            throw new ArgumentException("The licensing API must use HTTPS.", nameof(origin));
        }

        _client = client;
        _origin = origin;
    }

    public Task<LicenseApiResult> ActivateAsync(string key, string deviceHash, CancellationToken cancellationToken) =>
        SendAsync("activate", new { licenseKey = key, deviceHash }, true, cancellationToken);

    public Task<LicenseApiResult> RefreshAsync(string token, string deviceHash, CancellationToken cancellationToken) =>
        SendAsync("refresh", new { token, deviceHash }, true, cancellationToken);

    public Task<LicenseApiResult> DeactivateAsync(string token, string key, string deviceHash,
        CancellationToken cancellationToken) =>
        SendAsync("deactivate", new { token, licenseKey = key, deviceHash }, false, cancellationToken);

    private async Task<LicenseApiResult> SendAsync<T>(string action, T body, bool expectToken,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _client.PostAsJsonAsync(new Uri(_origin, "/api/license/" + action), body,
                    cancellationToken)
                .ConfigureAwait(false);
            // A declared length over 8 KB is refused before reading; when no Content-Length header
            // is sent the value is null, the comparison is false and the body is read.
            if (response.Content.Headers.ContentLength > 8192)
            {
                return new LicenseApiResult(LicenseApiStatus.Unavailable, "The licensing service returned an invalid response.");
            }

            // The body is parsed for both success and error statuses, because error codes are read
            // from the same payload shape.
            var payload = await response.Content.ReadFromJsonAsync<ApiPayload>(cancellationToken).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                // && binds tighter than ||, so activate and refresh need a non-blank token, while
                // deactivate (expectToken false) needs deactivated to be exactly true.
                if (payload is null || expectToken && string.IsNullOrWhiteSpace(payload.Token) ||
                    !expectToken && payload.Deactivated is not true)
                {
                    return new LicenseApiResult(LicenseApiStatus.Unavailable, "The licensing service returned an invalid response.");
                }

                return new LicenseApiResult(LicenseApiStatus.Success, "License request completed.", payload.Token);
            }

            // Revoked is reported only for a 403 carrying the "revoked" code; the same code on
            // another status falls through.
            if (response.StatusCode == HttpStatusCode.Forbidden && payload?.Error == "revoked")
            {
                return new LicenseApiResult(LicenseApiStatus.Revoked,
                    "This license or device activation is no longer entitled.");
            }

            // This and the next check match on the error code alone, whatever the HTTP status.
            if (payload?.Error == "activation_limit")
            {
                return new LicenseApiResult(LicenseApiStatus.Rejected,
                    "This license is active on two devices. Deactivate one first.");
            }

            if (payload?.Error is "invalid_license" or "invalid_request")
            {
                return new LicenseApiResult(LicenseApiStatus.Rejected, "The license key or device information was not accepted.");
            }

            // 429 gets its own retry-later message; every other unmatched status is treated as a
            // generic outage.
            return response.StatusCode == HttpStatusCode.TooManyRequests
                ? new LicenseApiResult(LicenseApiStatus.Unavailable, "Too many requests. Please try again later.")
                : new LicenseApiResult(LicenseApiStatus.Unavailable, "The licensing service is unavailable. Please try again.");
        }
        catch (HttpRequestException)
        {
            return new LicenseApiResult(LicenseApiStatus.Unavailable,
                "Could not reach the licensing service. Check your connection.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new LicenseApiResult(LicenseApiStatus.Unavailable, "The licensing service timed out. Please try again.");
        }
        catch (System.Text.Json.JsonException)
        {
            return new LicenseApiResult(LicenseApiStatus.Unavailable, "The licensing service returned an invalid response.");
        }
    }

    /// <summary>
    /// All fields are nullable, so absent JSON properties read as null instead of failing
    /// deserialization.
    /// </summary>
    private sealed record ApiPayload(
        [property: JsonPropertyName("token")] string? Token,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("deactivated")] bool? Deactivated);
}
