using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Domain;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Screening;

/// <summary>
/// Reads and writes screening verdicts in the plugin's private store.
///
/// Each order's verdict is one namespaced key. The claim key gates the call the vendor counts
/// against the quota, so its existence check must be atomic rather than a read followed by a
/// write - two requests reading "absent" concurrently would each claim the order and screen it,
/// paying for the same order twice.
/// </summary>
public sealed class VerdictStore
{
    /// <summary>
    /// The separate prefixes keep an order's verdict and its claim under different keys.
    /// </summary>
    private const string VerdictPrefix = "verdict:";
    private const string ClaimPrefix = "claim:";
    /// <summary>
    /// Only the presence of the claim key matters; its value is never read back.
    /// </summary>
    private const string ClaimValue = "screening";

    /// <summary>
    /// How long a claim outlives the screen that took it.
    ///
    /// It has to outlive the screening call the claim is gating, because a claim that lapsed sooner
    /// would admit a second screen of the same order, and FraudLabs Pro counts that one. It must also
    /// be short enough that a holder whose release never ran does not block the order for long.
    /// </summary>
    public static readonly TimeSpan ClaimLifetime = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Enums are stored by name, so reordering enum members leaves old records readable. A renamed
    /// member makes them fail to parse, which GetAsync treats as no verdict.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly IPluginStore _store;

    public VerdictStore(IPluginStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    /// <summary>
    /// Returns the verdict recorded for an order, or <see langword="null"/> when it has none, or one
    /// that can no longer be read.
    ///
    /// A record that cannot be read back is treated as no verdict at all, so the order is screened
    /// again rather than being handed a default - and the vendor decides.
    /// </summary>
    public async Task<ScreeningVerdict?> GetAsync(string orderRef, CancellationToken ct)
    {
        var raw = await _store.GetAsync(VerdictPrefix + orderRef, ct);

        if (raw is null)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ScreeningVerdict>(raw, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes a verdict over any earlier one for the same order.
    ///
    /// Unconditional because a verdict is only ever written by the caller that has just done the work,
    /// and a later write - a review, or the completed result of a screen that abandoned a claim - is
    /// a reason to replace what was recorded, not to leave it in place.
    /// </summary>
    public Task SaveAsync(ScreeningVerdict verdict, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(verdict);
        return _store.SetAsync(VerdictPrefix + verdict.OrderRef, JsonSerializer.Serialize(verdict, Json), ct);
    }

    /// <summary>
    /// Claims the right to screen an order, atomically, or reports that another request already holds
    /// it.
    ///
    /// When the store cannot do this atomically, the claim falls back to check-then-claim, accepting
    /// that two concurrent requests may each ask the vendor once.
    /// </summary>
    /// <param name="orderRef">The order to claim.</param>
    /// <param name="ct">Cancels the request when the caller disconnects.</param>
    public async Task<bool> TryClaimAsync(string orderRef, CancellationToken ct)
    {
        var key = ClaimPrefix + orderRef;

        // The atomic path gives the claim ClaimLifetime, so it lapses even if ReleaseAsync never
        // runs.
        if (_store is IPluginStoreAdvanced advanced)
        {
            return await advanced.SetIfAbsentAsync(key, ClaimValue, ClaimLifetime, ct);
        }

        // In this fallback the read and the write are separate calls, so two requests can both
        // find the key absent and both take the claim.
        if (await _store.GetAsync(key, ct) is not null)
        {
            return false;
        }

        await _store.SetAsync(key, ClaimValue, ct);

        return true;
    }

    /// <summary>
    /// Releases a claim taken by <see cref="TryClaimAsync"/>, whatever its outcome.
    ///
    /// Called when the order is resolved, so the next screen of the same order can proceed without
    /// waiting out <see cref="ClaimLifetime"/>.
    /// </summary>
    public Task ReleaseAsync(string orderRef, CancellationToken ct) =>
        _store.RemoveAsync(ClaimPrefix + orderRef, ct);
}
