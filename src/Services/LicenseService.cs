/*
 * Keeps a device's license state in a LicenseSnapshot exposed through Current, raising Changed
 * each time it is replaced. Load reads the stored record and verifies its token offline against
 * this device's hash. ActivateAsync, RefreshIfDueAsync and DeactivateAsync each run one at a time
 * behind a semaphore: they call the licensing client, verify any returned token locally, save to
 * the store, and only then update the in-memory record and verification. When a seat was taken but
 * the license cannot be kept, the service asks the server to release it. UnlicensedService
 * implements the same interface with no storage or server, and its activation calls only change
 * the message.
 */
using Selvedor.Models;

namespace Selvedor.Services;

/// <summary>
/// Token is set only by successful activate or refresh calls; deactivation succeeds without one.
/// </summary>
public sealed record LicenseApiResult(LicenseApiStatus Status, string Message, string? Token = null);

public sealed class UnlicensedService : ILicenseService
{
    public LicenseSnapshot Current { get; private set; } =
        new(LicenseStatus.Unlicensed, false, "Free edition.", null);
    public bool CanActivate => false;
    public bool CanDeactivate => false;
    public event EventHandler? Changed;

    public void Load() { }

    public Task ActivateAsync(string key, CancellationToken cancellationToken = default) => Unavailable();

    public Task RefreshIfDueAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task DeactivateAsync(CancellationToken cancellationToken = default) => Unavailable();

    /// <summary>
    /// Keeps the current status and only replaces the message, still raising Changed so listeners
    /// show it.
    /// </summary>
    private Task Unavailable()
    {
        Current = Current with { Message = "Pro activation is unavailable in this build." };
        Changed?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
}

/// <summary>Orchestrates offline verification, server activation, refresh, and seat release.</summary>
public sealed class LicenseService : ILicenseService
{
    private readonly IDeviceIdentity _device;
    private readonly LicenseVerifier _verifier;
    private readonly LicenseStore _store;
    private readonly ILicenseClient _client;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Single slot: only one async license operation runs at a time. WaitAsync sits outside each
    /// try, so a cancelled wait throws without calling Release.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The persisted record, or null when no license is stored; a revoked record still counts as
    /// present.
    /// </summary>
    private StoredLicense? _record;
    /// <summary>
    /// Set by Load only when a record exists, and by ActivateAsync; refresh and deactivate do
    /// nothing without it.
    /// </summary>
    private string? _deviceHash;
    /// <summary>
    /// Result of the last accepted offline verification, used for refresh identity checks and
    /// CanDeactivate.
    /// </summary>
    private LicenseVerification? _verification;

    public LicenseService(IDeviceIdentity device, LicenseVerifier verifier, LicenseStore store,
        ILicenseClient client, TimeProvider? timeProvider = null)
    {
        _device = device;
        _verifier = verifier;
        _store = store;
        _client = client;
        _clock = timeProvider ?? TimeProvider.System;
        Current = new LicenseSnapshot(LicenseStatus.Unlicensed, false, "Free edition.", null);
    }

    public LicenseSnapshot Current { get; private set; }
    /// <summary>
    /// A stored record, even a revoked one, blocks a new activation until it is removed.
    /// </summary>
    public bool CanActivate => _verifier.IsConfigured && _record is null;
    /// <summary>
    /// Needs claims from a verification that ended Active or UpdatesExpired, so an invalid,
    /// mismatched or never-verified record cannot be released here.
    /// </summary>
    public bool CanDeactivate => _record is not null &&
                                  _verification?.Claims is not null &&
                                  _verification.Status is LicenseStatus.Active or LicenseStatus.UpdatesExpired;
    public event EventHandler? Changed;

    public void Load()
    {
        try
        {
            // Reading a missing record gives Unlicensed, with a message that depends on whether
            // the verifier is configured.
            _record = _store.Load();
            if (_record is null)
            {
                Set(new LicenseSnapshot(LicenseStatus.Unlicensed, false,
                    _verifier.IsConfigured ? "Free edition. Activate a Pro key to unlock additional features." : "Free edition. Pro activation is not configured in this build.", null));
                return;
            }

            _deviceHash = _device.GetDeviceHash();
            // Verification is offline, using the stored token and this device's hash; the stored
            // Revoked flag then overrides the result in Describe.
            _verification = _verifier.Verify(_record.Token, _deviceHash);
            Set(Describe(_verification, _record.Revoked));
        }
        catch (Exception ex) when (IsLocalError(ex))
        {
            Set(new LicenseSnapshot(LicenseStatus.Invalid, false, "Could not load the saved license: " + ex.Message, null));
        }
    }

    public async Task ActivateAsync(string key, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (!CanActivate)
            {
                // With CanActivate false and no record, the only remaining cause is an
                // unconfigured verifier.
                Set(Current with
                {
                    Message = _record is null ? "Pro activation is not configured in this build." :
                        "Deactivate the current license before activating another."
                });
                return;
            }
            if (string.IsNullOrWhiteSpace(key))
            {
                Set(Current with { Message = "Enter the license key from your Lemon Squeezy receipt." });
                return;
            }

            try { _deviceHash = _device.GetDeviceHash(); }
            catch (Exception ex) when (IsLocalError(ex))
            {
                Set(Current with { Message = "Could not identify this device: " + ex.Message });
                return;
            }
            // The trimmed key is sent here and reused for any cleanup deactivation below, so both
            // calls present the same key.
            var result = await _client.ActivateAsync(key.Trim(), _deviceHash, cancellationToken);
            if (result.Status != LicenseApiStatus.Success || result.Token is null)
            {
                Set(Current with { Message = result.Message });
                return;
            }

            var verification = _verifier.Verify(result.Token, _deviceHash);
            // The server has already taken a seat at this point, so a token that fails local
            // checks is released with that token instead of being kept.
            if (verification.Status is not LicenseStatus.Active and not LicenseStatus.UpdatesExpired)
            {
                var cleanup = await _client.DeactivateAsync(result.Token, key.Trim(), _deviceHash, cancellationToken);
                var cleanupMessage = cleanup.Status == LicenseApiStatus.Success
                    ? "The device seat was released."
                    : "The device seat could not be released; contact support@vendor.example.";
                Set(new LicenseSnapshot(LicenseStatus.Invalid, false,
                    "The server returned an invalid entitlement. " + cleanupMessage, null));
                return;
            }

            try
            {
                // LastCheckedUtc starts null, so the first RefreshIfDueAsync contacts the server;
                // the key is stored protected because deactivation needs it later.
                var stored = new StoredLicense(result.Token, _store.ProtectKey(key.Trim()), null, false);
                _store.Save(stored);
                // Memory is updated only after Save succeeds, so the fields match what is on disk.
                _record = stored;
                _verification = verification;
                Set(Describe(verification, false));
            }
            catch (Exception ex) when (IsLocalError(ex))
            {
                // The license could not be persisted, so the seat is released rather than left
                // held by a device with no saved license.
                var cleanup = await _client.DeactivateAsync(result.Token, key.Trim(), _deviceHash, cancellationToken);
                var cleanupMessage = cleanup.Status == LicenseApiStatus.Success
                    ? "The device seat was released."
                    : "The device seat could not be released; contact support@vendor.example.";
                Set(new LicenseSnapshot(LicenseStatus.Invalid, false,
                    "Could not save the license: " + ex.Message + ". " + cleanupMessage, null));
            }
        }
        finally { _gate.Release(); }
    }

    public async Task RefreshIfDueAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Refresh applies only to a stored, unrevoked license that last verified as Active or
            // UpdatesExpired on this device.
            if (_record is null || _record.Revoked || _deviceHash is null || _verification?.Status is not
                    (LicenseStatus.Active or LicenseStatus.UpdatesExpired))
            {
                return;
            }
            // Skipped when the last check is at most 30 days old: 10 days ago skips, 31 days ago
            // refreshes, and a time in the future (clock moved back) also refreshes.
            if (_record.LastCheckedUtc is { } last && last <= _clock.GetUtcNow() &&
                _clock.GetUtcNow() - last < TimeSpan.FromDays(30))
            {
                return;
            }

            var result = await _client.RefreshAsync(_record.Token, _deviceHash, cancellationToken);
            // Revocation is stored so it survives restarts; Describe with revoked true yields
            // Revoked with IsPro false.
            if (result.Status == LicenseApiStatus.Revoked)
            {
                try
                {
                    var revoked = _record with { Revoked = true };
                    _store.Save(revoked);
                    _record = revoked;
                    Set(Describe(_verification, true));
                }
                catch (Exception ex) when (IsLocalError(ex))
                {
                    Set(new LicenseSnapshot(LicenseStatus.Revoked, false,
                        "License revoked, but its local status could not be saved: " + ex.Message, null));
                }
                return;
            }
            // Other failures keep the current IsPro and UpdatesUntil, so offline access continues;
            // LastCheckedUtc is unchanged, so the next call tries again.
            if (result.Status != LicenseApiStatus.Success || result.Token is null)
            {
                Set(new LicenseSnapshot(LicenseStatus.NetworkUnavailable, Current.IsPro,
                    result.Message + " Existing offline access is unchanged.", Current.UpdatesUntil));
                return;
            }

            var verification = _verifier.Verify(result.Token, _deviceHash);
            // The new token must verify and name the same license and instance as the current one,
            // otherwise it is discarded.
            if (verification.Status is not (LicenseStatus.Active or LicenseStatus.UpdatesExpired) ||
                verification.Claims?.LicenseId != _verification.Claims?.LicenseId ||
                verification.Claims?.InstanceId != _verification.Claims?.InstanceId)
            {
                Set(new LicenseSnapshot(LicenseStatus.NetworkUnavailable, Current.IsPro,
                    "The refreshed entitlement was invalid. Existing offline access is unchanged.", Current.UpdatesUntil));
                return;
            }

            try
            {
                // The check time is recorded only on a saved, successful refresh, which restarts
                // the 30-day window.
                var refreshed = _record with { Token = result.Token, LastCheckedUtc = _clock.GetUtcNow() };
                _store.Save(refreshed);
                _record = refreshed;
                _verification = verification;
                Set(Describe(verification, false));
            }
            catch (Exception ex) when (IsLocalError(ex))
            {
                Set(new LicenseSnapshot(LicenseStatus.NetworkUnavailable, Current.IsPro,
                    "Could not save the refreshed license: " + ex.Message + ". Existing offline access is unchanged.", Current.UpdatesUntil));
            }
        }
        finally { _gate.Release(); }
    }

    public async Task DeactivateAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // _deviceHash is null when Load found no record and no activation has run since.
            if (!CanDeactivate || _record is null || _deviceHash is null)
            {
                Set(Current with
                {
                    Message = "This device cannot be deactivated here. Contact support@vendor.example."
                });
                return;
            }
            string key;
            // The server's deactivate call needs the original key alongside the token.
            try { key = _store.UnprotectKey(_record.ProtectedKey); }
            catch (Exception ex) when (IsLocalError(ex))
            {
                Set(Current with { Message = "Could not read the protected key: " + ex.Message });
                return;
            }

            var result = await _client.DeactivateAsync(_record.Token, key, _deviceHash, cancellationToken);
            if (result.Status != LicenseApiStatus.Success)
            {
                Set(Current with { Message = result.Message });
                return;
            }

            try
            {
                // Revoked is saved before Delete, so if Delete throws the remaining record still
                // loads as Revoked.
                _record = _record with { Revoked = true };
                _store.Save(_record);
                _store.Delete();
                _record = null;
                _verification = null;
                Set(new LicenseSnapshot(LicenseStatus.Unlicensed, false,
                    "Device deactivated. Its Pro seat is available for another device.", null));
            }
            catch (Exception ex) when (IsLocalError(ex))
            {
                Set(new LicenseSnapshot(LicenseStatus.Revoked, false,
                    "The device was deactivated, but local cleanup failed: " + ex.Message, null));
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Revoked overrides any verification status, and only Active sets IsPro. The null-forgiving
    /// Claims access relies on claims being present for Active and UpdatesExpired.
    /// </summary>
    private static LicenseSnapshot Describe(LicenseVerification verification, bool revoked) => revoked
        ? new LicenseSnapshot(LicenseStatus.Revoked, false, "This license was revoked. Contact support@vendor.example.", verification.Claims?.UpdatesUntil)
        : verification.Status switch
        {
            LicenseStatus.Active => new LicenseSnapshot(LicenseStatus.Active, true,
                $"Selvedor Pro · updates through {verification.Claims!.UpdatesUntil:yyyy-MM-dd}.", verification.Claims.UpdatesUntil),
            LicenseStatus.UpdatesExpired => new LicenseSnapshot(LicenseStatus.UpdatesExpired, false,
                $"This version was released after your update entitlement ended on {verification.Claims!.UpdatesUntil:yyyy-MM-dd}. " +
                "Eligible older versions remain Pro.", verification.Claims.UpdatesUntil),
            LicenseStatus.DeviceMismatch => new LicenseSnapshot(LicenseStatus.DeviceMismatch, false,
                "This license belongs to another device. Activate this device or contact support.", null),
            _ => new LicenseSnapshot(LicenseStatus.Invalid, false, "The saved license is invalid. Contact support@vendor.example.", null)
        };

    /// <summary>
    /// Defines which exceptions the service turns into messages; any other type propagates to the
    /// caller.
    /// </summary>
    private static bool IsLocalError(Exception exception) => exception is
        IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or
        FormatException or System.Text.Json.JsonException or InvalidOperationException or PlatformNotSupportedException or
        System.Security.SecurityException;

    /// <summary>
    /// Handlers run during this call, before the operation that changed the state returns.
    /// </summary>
    private void Set(LicenseSnapshot snapshot)
    {
        Current = snapshot;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
