using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;

namespace Dalrotix.Api.Auth.Consent;

/// <summary>
/// Process-wide store of consents awaiting a decision. In-memory and single-process by
/// design: a token that does not resolve here is treated as expired.
/// </summary>
public sealed class PendingConsentStore
{
    /// <summary>
    /// A unit-separator control character keeps a pair key such as "a"+"bc" distinct from "ab"+"c"
    /// unless an id itself contains it.
    /// </summary>
    private const char PairKeySeparator = '\u001F';
    private readonly ConcurrentDictionary<string, PendingConsent> _byToken = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _tokenByPair = new(StringComparer.Ordinal);
    /// <summary>
    /// One lock per client/subject pair serialises create-or-reuse and notification checks for that
    /// pair only; entries are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lock> _pairLocks = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds tokens whose approval has been claimed; TryAdd on this set is what makes only one
    /// approver win.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _approvalInFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// Entries are never removed, so the map grows with every pair that has been notified.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastNotified = new(StringComparer.Ordinal);
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// A pending consent is dead once five minutes have passed since CreatedUtc, checked lazily on
    /// read.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan NotificationCooldown = TimeSpan.FromSeconds(30);

    public PendingConsentStore(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    private static string PairKey(string clientId, string subject)
    {
        return $"{clientId}{PairKeySeparator}{subject}";
    }

    /// <summary>
    /// Creates a pending consent for the client/subject pair, or returns the existing live one.
    /// One entry per pair means repeated attempts reuse the same token rather than growing the store.
    /// </summary>
    public PendingConsent CreateOrReuse(
        string clientId,
        string subject,
        string displayName,
        ImmutableArray<string> scopes,
        string originalQueryString)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);

        var pairKey = PairKey(clientId, subject);
        var gate = _pairLocks.GetOrAdd(pairKey, static _ => new Lock());

        // Without the lock, two concurrent first attempts could both miss and create two tokens
        // for one pair.
        using (gate.EnterScope())
        {
            // This goes through Resolve, so an expired entry is evicted here and a fresh one is
            // created in its place.
            var existing = FindByClientAndSubject(clientId, subject);
            if (existing is not null)
            {
                return existing;
            }

            var pending = new PendingConsent
            {
                Token = NewToken(),
                ClientId = clientId,
                Subject = subject,
                DisplayName = displayName,
                Scopes = scopes,
                OriginalQueryString = originalQueryString,
                CreatedUtc = _timeProvider.GetUtcNow()
            };

            _byToken[pending.Token] = pending;
            // Written after _byToken so a token found through the pair index always resolves.
            _tokenByPair[pairKey] = pending.Token;
            return pending;
        }
    }

    /// <summary>
    /// Returns the live pending consent for this client/subject pair, or null if there is none.
    /// </summary>
    public PendingConsent? FindByClientAndSubject(string clientId, string subject)
    {
        return _tokenByPair.TryGetValue(PairKey(clientId, subject), out var token)
            ? Resolve(token)
            : null;
    }

    /// <summary>
    /// What a status read may act on for this token.
    /// </summary>
    public PendingConsentResult ReadStatus(string token)
    {
        var pending = Resolve(token);
        return pending switch
        {
            null => PendingConsentResult.Expired,
            { Status: ConsentStatus.Approved } => PendingConsentResult.Approved,
            { Status: ConsentStatus.Denied } => PendingConsentResult.Denied,
            _ => PendingConsentResult.Pending
        };
    }

    /// <summary>
    /// Claims exactly one approval for this token, however many concurrent approve attempts arrive.
    /// Returns the pending consent to grant, or null when there is nothing to approve.
    /// </summary>
    public PendingConsent? TryBeginApproval(string token)
    {
        var pending = Resolve(token);
        // Only a Pending entry can be claimed; approved, denied or expired tokens return null.
        if (pending is null or { Status: not ConsentStatus.Pending })
        {
            return null;
        }

        return _approvalInFlight.TryAdd(token, 0) ? pending : null;
    }

    /// <summary>
    /// Marks the token approved; a no-op when the entry is no longer in the store.
    /// </summary>
    public void CompleteApproval(string token)
    {
        if (_byToken.TryGetValue(token, out var pending))
        {
            // Status is not checked here, so this also overwrites Denied if called after a claim.
            pending.Status = ConsentStatus.Approved;
        }
    }

    /// <summary>
    /// Releases an approval claim after the grant failed so a retry may begin again.
    /// </summary>
    public void AbandonApproval(string token)
    {
        _approvalInFlight.TryRemove(token, out _);
    }

    /// <summary>
    /// Marks the token denied; refused for an already-approved one so that deny can never win the
    /// race against approve. Returns whether the denial stood.
    /// </summary>
    public bool MarkDenied(string token)
    {
        var pending = Resolve(token);
        // Denying an already denied or still-pending entry succeeds; only Approved blocks it.
        if (pending is null or { Status: ConsentStatus.Approved })
        {
            return false;
        }

        pending.Status = ConsentStatus.Denied;
        return true;
    }

    public void Remove(string token)
    {
        if (_byToken.TryRemove(token, out var pending))
        {
            var pairKey = PairKey(pending.ClientId, pending.Subject);
            // Removes the pair mapping only if it still points at this token, so a newer token for
            // the same pair is kept.
            _tokenByPair.TryRemove(new KeyValuePair<string, string>(pairKey, token));
            _approvalInFlight.TryRemove(token, out _);
        }
    }

    public void RemoveByClientAndSubject(string clientId, string subject)
    {
        if (_tokenByPair.TryGetValue(PairKey(clientId, subject), out var token))
        {
            Remove(token);
        }
    }

    /// <summary>
    /// All pending consents that have not yet expired.
    /// </summary>
    public IReadOnlyList<PendingConsent> ListLive()
    {
        var now = _timeProvider.GetUtcNow();
        // Expired entries are filtered out but not evicted; they stay until a Resolve or Remove
        // touches them.
        return _byToken.Values.Where(entry => now - entry.CreatedUtc < Ttl).ToList();
    }

    /// <summary>
    /// Returns true if a consent-request notification should be emitted for this client/subject
    /// pair, suppressing reloads and parallel attempts inside the cooldown window.
    /// The cooldown is anchored to the last emitted notification, not the consent's creation.
    /// </summary>
    public bool ShouldNotify(string clientId, string subject)
    {
        var now = _timeProvider.GetUtcNow();
        var pairKey = PairKey(clientId, subject);
        var gate = _pairLocks.GetOrAdd(pairKey, static _ => new Lock());

        using (gate.EnterScope())
        {
            // Inside the cooldown nothing is recorded, so the window stays anchored to the last
            // emitted notice: notifying at 0s blocks 10s and 25s, and 31s is allowed.
            if (_lastNotified.TryGetValue(pairKey, out var lastUtc)
                && now - lastUtc < NotificationCooldown)
            {
                return false;
            }

            _lastNotified[pairKey] = now;
            return true;
        }
    }

    private PendingConsent? Resolve(string token)
    {
        if (string.IsNullOrEmpty(token) || !_byToken.TryGetValue(token, out var pending))
        {
            return null;
        }

        // Boundary is inclusive: an entry exactly five minutes old is already expired.
        if (_timeProvider.GetUtcNow() - pending.CreatedUtc >= Ttl)
        {
            Remove(token);
            return null;
        }

        return pending;
    }

    private static string NewToken()
    {
        // 32 random bytes give 44 Base64 characters; trimming the single '=' and swapping '+' and
        // '/' leaves a 43-character URL-safe token.
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
