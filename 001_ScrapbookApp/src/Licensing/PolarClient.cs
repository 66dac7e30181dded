/*
 * Talks to the license server's customer-portal endpoints and turns every outcome into a
 * LicenseResult, alongside the configuration, persisted record and wire DTOs it uses. Each public
 * method builds a request DTO with a trimmed key and the configured organization id, then posts it
 * through SendAsync. SendAsync converts status codes and exceptions into an error result, and
 * ClassifyOk then classifies a successful body by its status and expiry. Activation unwraps the
 * activation response into the same license-key shape that validation returns, so LicenseService
 * handles both alike. The HttpClient and serializer options are static and shared by every
 * instance.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Scrapbook.App.Licensing;

// JSON keys come from PolarClient's snake_case options; DTO properties
// carry no per-property annotations.
public static class PolarConfig
{
    public const string ApiBaseUrl = "https://api.polar.sh";
    public const string OrganizationId = "YOUR_POLAR_ORGANIZATION_ID";
    /// <summary>
    /// The grace window is measured from LastValidatedAtUtc, which LicenseService only moves
    /// forward on an Ok validation.
    /// </summary>
    public static readonly TimeSpan OfflineGrace   = TimeSpan.FromDays(21);
    /// <summary>
    /// A request that runs past this timeout surfaces as TaskCanceledException and is reported as
    /// NetworkUnavailable.
    /// </summary>
    public static readonly TimeSpan HttpTimeout    = TimeSpan.FromSeconds(10);
}

// Locally persisted license state.
public sealed class LicenseRecord
{
    public string Key { get; set; } = "";
    public string ActivationId { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime LastValidatedAtUtc { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public string CustomerEmail { get; set; } = "";

    /// <summary>
    /// JsonIgnore keeps these computed checks out of the saved JSON; they are recomputed from the
    /// current clock on each read.
    /// </summary>
    [JsonIgnore]
    public bool IsExpired => ExpiresAtUtc is DateTime e && e <= DateTime.UtcNow;

    /// <summary>
    /// For example, a last validation 20 days ago gives 20 &lt;= 21, which is true, while 22 days
    /// gives false. A default timestamp lies far outside the window.
    /// </summary>
    [JsonIgnore]
    public bool IsWithinOfflineGrace => DateTime.UtcNow - LastValidatedAtUtc <= PolarConfig.OfflineGrace;
}

public static class PolarDto
{
    public sealed class ActivateRequest
    {
        public string Key { get; set; } = "";
        public string OrganizationId { get; set; } = "";
        public string Label { get; set; } = "";
        public object? Meta { get; set; }
    }

    public sealed class ValidateRequest
    {
        public string Key { get; set; } = "";
        public string OrganizationId { get; set; } = "";
        /// <summary>
        /// WhenWritingNull omits a null property from the JSON, so a blank activation id is left
        /// out rather than sent empty.
        /// </summary>
        public string? ActivationId { get; set; }
    }

    public sealed class DeactivateRequest
    {
        public string Key { get; set; } = "";
        public string OrganizationId { get; set; } = "";
        public string ActivationId { get; set; } = "";
    }

    public sealed class LicenseKeyResponse
    {
        public string Id { get; set; } = "";
        public string Key { get; set; } = "";
        public string Status { get; set; } = "";
        public DateTime? ExpiresAt { get; set; }
        public CustomerInfo? Customer { get; set; }
        public ActivationInfo? Activation { get; set; }
    }

    public sealed class ActivationResponse
    {
        public string Id { get; set; } = "";
        public LicenseKeyResponse? LicenseKey { get; set; }
    }

    public sealed class CustomerInfo
    {
        public string Email { get; set; } = "";
    }

    public sealed class ActivationInfo
    {
        public string Id { get; set; } = "";
    }
}

// Never throws. (result, body) tuple is the return.
public sealed class PolarClient
{
    // Strict snake_case both ways; unmapped response props are skipped.
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy

            = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Static, so connections are reused across calls, and BaseAddress lets each method pass only a
    /// relative path.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(PolarConfig.ApiBaseUrl),
        Timeout = PolarConfig.HttpTimeout,
    };

    public async Task<(LicenseResult Result, PolarDto.LicenseKeyResponse? Body)> ActivateAsync(
        string key, string label, CancellationToken ct = default)
    {
        var req = new PolarDto.ActivateRequest
        {
            Key = key.Trim(),
            OrganizationId = PolarConfig.OrganizationId,
            Label = label,
        };
        var r = await SendAsync<PolarDto.ActivationResponse>(
            "/v1/customer-portal/license-keys/activate", req, ct).ConfigureAwait(false);
        // An error value means the server answered with a non-success code or the call failed, and
        // no body accompanies it.
        if (r.Error is not null) return (r.Error.Value, null);
        // Flatten the activation wrapper into a license-key record that carries
        // the activation id, falling back to the key that was passed in.
        if (r.Body is not { } activation) return (LicenseResult.UnknownError, null);
        // A missing license-key object still yields a record with an empty id and status and the
        // caller's key; the empty status falls through ClassifyOk's default arm to Ok.
        var lk = activation.LicenseKey;
        var rebuilt = new PolarDto.LicenseKeyResponse
        {
            Id        = lk?.Id ?? "",
            Key       = string.IsNullOrEmpty(lk?.Key) ? key.Trim() : lk!.Key,
            Status    = lk?.Status ?? "",
            ExpiresAt = lk?.ExpiresAt,
            Customer  = lk?.Customer,
            Activation = new PolarDto.ActivationInfo { Id = activation.Id },
        };
        return (ClassifyOk(rebuilt), rebuilt);
    }

    public async Task<(LicenseResult Result, PolarDto.LicenseKeyResponse? Body)> ValidateAsync(
        string key, string? activationId, CancellationToken ct = default)
    {
        var req = new PolarDto.ValidateRequest
        {
            Key = key.Trim(),
            OrganizationId = PolarConfig.OrganizationId,
            ActivationId = string.IsNullOrWhiteSpace(activationId) ? null : activationId,
        };
        var r = await SendAsync<PolarDto.LicenseKeyResponse>(
            "/v1/customer-portal/license-keys/validate", req, ct).ConfigureAwait(false);
        if (r.Error is not null) return (r.Error.Value, null);
        // A success response whose JSON failed to parse arrives with a null body, which ClassifyOk
        // treats as Ok.
        return (ClassifyOk(r.Body), r.Body);
    }

    public async Task<LicenseResult> DeactivateAsync(
        string key, string activationId, CancellationToken ct = default)
    {
        var req = new PolarDto.DeactivateRequest
        {
            Key = key.Trim(),
            OrganizationId = PolarConfig.OrganizationId,
            ActivationId = activationId,
        };
        var r = await SendAsync<object>(
            "/v1/customer-portal/license-keys/deactivate", req, ct).ConfigureAwait(false);
        // Deactivation ignores any response body, so any success status counts as Ok.
        return r.Error ?? LicenseResult.Ok;
    }

    // All endpoints share the same error set, so they share this. T is the
    // success body shape (activate: ActivationResponse; validate: the flat doc).
    private static async Task<(LicenseResult? Error, T? Body)> SendAsync<T>(
        string path, object body, CancellationToken ct) where T : class
    {
        // Cancellation, whether from ct or from the HttpClient timeout, and transport failures map
        // to NetworkUnavailable. Anything else becomes UnknownError, so callers receive a result
        // instead of an exception.
        try
        {
            using var response = await Http
                .PostAsJsonAsync(path, body, Json, ct)
                .ConfigureAwait(false);

            // Any 2xx code parses the body as T; a JSON error at that point yields neither an
            // error nor a body.
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    var parsed = await response.Content
                        .ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false);
                    return (null, parsed);
                }
                catch { return (null, null); }
            }

            try
            {
                // The non-success body is read and discarded, and a failure while reading it does
                // not change the classification.
                await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch { /* body not needed for non-success classification */ }

            return (ClassifyError(response.StatusCode), null);
        }
        catch (TaskCanceledException) { return (LicenseResult.NetworkUnavailable, null); }
        // Catch the broad family: TLS cert failure, DNS, connection-reset all surface here.
        catch (HttpRequestException)   { return (LicenseResult.NetworkUnavailable, null); }
        catch (Exception)              { return (LicenseResult.UnknownError, null); }
    }

    private static LicenseResult ClassifyOk(PolarDto.LicenseKeyResponse? body)
    {
        if (body is null) return LicenseResult.Ok;
        var status = body.Status?.ToLowerInvariant();
        // Status is lowercased first, so Granted matches. For example, granted with no expiry or a
        // future one gives Ok, and granted expiring yesterday gives Expired. Revoked or disabled
        // gives Revoked, and any other status, including empty or null, gives Ok.
        return status switch
        {
            "granted" when body.ExpiresAt is not { } ex || ex > DateTime.UtcNow => LicenseResult.Ok,
            "granted" => LicenseResult.Expired,
            "revoked" or "disabled" => LicenseResult.Revoked,
            _ => LicenseResult.Ok,
        };
    }

    /// <summary>
    /// Only 404 and 422 count as Invalid, which LicenseService treats as definitive and uses to
    /// erase the local record. 403 maps to ActivationLimitReached; 408, 503 and 504 map to
    /// NetworkUnavailable; every other code, such as 401 or 500, maps to UnknownError.
    /// </summary>
    private static LicenseResult ClassifyError(HttpStatusCode code) => code switch
    {
        HttpStatusCode.NotFound => LicenseResult.Invalid,
        HttpStatusCode.UnprocessableEntity => LicenseResult.Invalid,
        HttpStatusCode.Forbidden => LicenseResult.ActivationLimitReached,
        HttpStatusCode.RequestTimeout => LicenseResult.NetworkUnavailable,
        HttpStatusCode.GatewayTimeout => LicenseResult.NetworkUnavailable,
        HttpStatusCode.ServiceUnavailable => LicenseResult.NetworkUnavailable,
        _ => LicenseResult.UnknownError,
    };
}
