/*
 * Holds one in-memory license record, loaded from disk when the service is constructed, and keeps
 * it in step with the server through the client. Activation replaces and saves the record.
 * Revalidation updates it and refreshes the last-validated time only on an Ok answer, and that
 * time is what the offline grace check measures from. Deactivation and definitive invalid answers
 * drop both the memory and disk copies. DecideStartupAction and IsLicensed read the record without
 * any network call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Scrapbook.App.Licensing;

// Fail-open: network/server errors keep the cached record. Revalidation
// runs in the background at launch.
public sealed class LicenseService
{
    private readonly PolarClient _client;
    private LicenseRecord? _record;

    public LicenseService() : this(new PolarClient()) { }

    public LicenseService(PolarClient client)
    {
        _client = client;
        _record = LicenseStore.Load();
    }

    public LicenseRecord? Current => _record;
    // Offline-connected licensees stay usable inside the grace window.
    public bool IsLicensed =>
        _record is not null &&
        _record.Status == "granted" &&
        !_record.IsExpired &&
        _record.IsWithinOfflineGrace;

    // Persists the record only on success.
    public async Task<LicenseResult> ActivateAsync(string key, string label, CancellationToken ct = default)
    {
        var (result, body) = await _client.ActivateAsync(key, label, ct).ConfigureAwait(false);
        // Any non-Ok result returns before the record is touched, so a failed activation keeps the
        // previous record in memory and on disk.
        if (result != LicenseResult.Ok || body is null) return result;

        if (body.Activation is null) return LicenseResult.UnknownError;

        _record = new LicenseRecord
        {
            Key = key.Trim(),
            ActivationId = body.Activation.Id,
            Status = body.Status,
            ExpiresAtUtc = body.ExpiresAt,
            CustomerEmail = body.Customer?.Email ?? "",
            LastValidatedAtUtc = DateTime.UtcNow,
        };
        LicenseStore.Save(_record);
        return LicenseResult.Ok;
    }

    // Background safety net; caller ignores the result (no mid-session prompt).
    public async Task<LicenseResult> RevalidateAsync(CancellationToken ct = default)
    {
        if (_record is null) return LicenseResult.Invalid;

        var (result, body) = await _client.ValidateAsync(_record.Key, _record.ActivationId, ct)
            .ConfigureAwait(false);
        // An unreachable server changes nothing, so the record keeps aging toward the end of the
        // offline grace window.
        if (result == LicenseResult.NetworkUnavailable) return result;
        if (body is null)
        {
            // Only a definitive invalid/revoked answer wipes; otherwise a transient error keeps the record.
            if (result is LicenseResult.Invalid or LicenseResult.Revoked) ClearLocal();
            return result;
        }
        _record.Status = body.Status;
        _record.ExpiresAtUtc = body.ExpiresAt;
        if (body.Customer is not null) _record.CustomerEmail = body.Customer.Email;
        // Only an Ok answer restarts the grace clock; for example, an Expired answer still stores
        // the new status and expiry but keeps the old timestamp.
        if (result == LicenseResult.Ok) _record.LastValidatedAtUtc = DateTime.UtcNow;
        LicenseStore.Save(_record);

        // The save above runs first, so a Revoked or Invalid classification deletes the file that
        // was just written.
        if (result is LicenseResult.Invalid or LicenseResult.Revoked) ClearLocal();
        return result;
    }

    public StartupAction DecideStartupAction()
    {
        // Every check must pass to skip the prompt; for example, a granted record last validated
        // more than 21 days ago still prompts.
        if (_record is null) return StartupAction.PromptForKey;
        if (_record.IsExpired) return StartupAction.PromptForKey;
        if (_record.Status == "revoked") return StartupAction.PromptForKey;
        if (!_record.IsWithinOfflineGrace) return StartupAction.PromptForKey;
        return StartupAction.AllowAndRevalidateInBackground;
    }

    // Clears local state first, then deactivates server-side.
    public async Task<LicenseResult> DeactivateAsync(CancellationToken ct = default)
    {
        if (_record is null) return LicenseResult.Ok;
        var key = _record.Key;
        var activationId = _record.ActivationId;
        ClearLocal();
        return await _client.DeactivateAsync(key, activationId, ct)
            .ConfigureAwait(false);
    }

    private void ClearLocal()
    {
        _record = null;
        LicenseStore.Clear();
    }
}
