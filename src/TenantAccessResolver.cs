/*
 * Decides whether a user may act for a target company by asking Staff over NATS for the user's
 * company and its subsidiaries, and caches that reply per user. Concurrent lookups for one user
 * share a single in-flight request through a pending map guarded by a lock. Invalidate drops one
 * user's entry, and InvalidateAll cancels a token attached to every entry so they all expire at
 * once. A fetch that finishes after its user was invalidated hands its waiters null and caches
 * nothing.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Elladex.Messaging;
using Elladex.Messaging.Staff.Companies;
using Elladex.Nats;

namespace Elladex.Tenancy;

/// <summary>
/// NATS-резолвер прав пользователя; кэширует ответ Staff по идентификатору пользователя.
/// </summary>
public sealed class TenantAccessResolver : ITenantAccessResolver, IDisposable
{
    private readonly TimeSpan _cacheDuration;
    private readonly IMemoryCache _cache;
    private readonly INssClient _client;
    private readonly Lock _sync = new();
    /// <summary>
    /// One in-flight fetch per user; only the caller that inserts the entry starts the request.
    /// </summary>
    private readonly Dictionary<Guid, TaskCompletionSource<GetUserTenantAccessResponse?>> _pending = new();
    private readonly ILogger<TenantAccessResolver> _logger;
    /// <summary>
    /// Its token is an expiration token on every cache entry; InvalidateAll replaces it.
    /// </summary>
    private CancellationTokenSource _invalidation = new();
    private bool _disposed;

    public TenantAccessResolver(INssClient client, IMemoryCache cache, IOptions<TenantAccessOptions> options,
        ILogger<TenantAccessResolver> logger)
    {
        _client = client;
        _cache = cache;
        _logger = logger;
        if (options.Value.CacheDuration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options), "Срок кэширования прав должен быть положительным");
        _cacheDuration = options.Value.CacheDuration;
    }

    public async Task<bool> CanAccessAsync(Guid userId, Guid userCompanyId, Guid targetCompanyId,
        CancellationToken ct = default)
    {
        if (userId == Guid.Empty || userCompanyId == Guid.Empty || targetCompanyId == Guid.Empty)
            return false;
        // The user's own company is allowed without any Staff request.
        if (targetCompanyId == userCompanyId)
            return true;
        var subsidiaries = await GetSubsidiariesAsync(userId, userCompanyId, ct);
        return subsidiaries.Contains(targetCompanyId);
    }

    public async Task<IReadOnlyCollection<Guid>> GetSubsidiariesAsync(Guid userId, Guid userCompanyId,
        CancellationToken ct = default)
    {
        if (userId == Guid.Empty || userCompanyId == Guid.Empty)
            return [];
        var response = await GetResponseAsync(userId, ct);
        // A null reply, or one whose company differs from the claimed company, yields an empty
        // set, so CanAccessAsync returns false.
        return response is not null && response.CompanyId == userCompanyId
            ? response.SubsidiaryCompanyIds
            : [];
    }

    public void Invalidate(Guid userId)
    {
        using var _ = _sync.EnterScope();
        _cache.Remove(CacheKey(userId));
        // Removing the pending entry makes a fetch already in flight discard its result, and the
        // next caller starts a fresh one.
        _pending.Remove(userId);
    }

    public void InvalidateAll()
    {
        using var _ = _sync.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        var previousInvalidation = _invalidation;
        _invalidation = new CancellationTokenSource();
        _pending.Clear();
        // Cancelling the old source expires every entry created with its token; new entries use
        // the replacement.
        previousInvalidation.Cancel();
        previousInvalidation.Dispose();
    }

    private async Task<GetUserTenantAccessResponse?> GetResponseAsync(Guid userId, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        TaskCompletionSource<GetUserTenantAccessResponse?> pending;
        var isOwner = false;
        using (_sync.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The cache check and the pending insert share one lock, so two callers cannot both
            // start a fetch for the same user.
            if (_cache.TryGetValue(CacheKey(userId), out GetUserTenantAccessResponse? cached))
                return cached;
            if (!_pending.TryGetValue(userId, out pending!))
            {
                pending = new TaskCompletionSource<GetUserTenantAccessResponse?>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _pending.Add(userId, pending);
                isOwner = true;
            }
        }

        if (isOwner)
            _ = FetchResponseAsync(userId, pending);
        // WaitAsync lets this caller stop on its own token without cancelling the fetch other
        // callers share.
        return await pending.Task.WaitAsync(ct);
    }

    private async Task FetchResponseAsync(Guid userId,
        TaskCompletionSource<GetUserTenantAccessResponse?> pending)
    {
        GetUserTenantAccessResponse? response = null;
        try
        {
            var result = await _client.RequestReplyAsync<GetUserTenantAccessRequest, GetUserTenantAccessResponse>(
                NatsSubjects.Staff.Subject,
                new GetUserTenantAccessRequest { UserId = userId },
                timeout: TimeSpan.FromSeconds(5));
            if (result.Error is not null)
            {
                _logger.LogWarning("Staff не вернул права пользователя {UserId}: {ErrorMessage}", userId,
                    result.Error.Message);
            }
            else
            {
                // A missing body gives an empty company id, which never matches the non-empty
                // company checked in GetSubsidiariesAsync.
                response = new GetUserTenantAccessResponse
                {
                    CompanyId = result.Content?.CompanyId ?? Guid.Empty,
                    SubsidiaryCompanyIds = (result.Content?.SubsidiaryCompanyIds ?? []).ToArray().AsReadOnly()
                };
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось получить права пользователя {UserId} из Staff", userId);
        }

        using (_sync.EnterScope())
        {
            // The result is used only if this exact source is still pending; after an invalidation
            // the entry is gone or replaced, so waiters get null and nothing is cached. Error
            // replies are not cached either, so the next call retries.
            if (!_disposed && _pending.TryGetValue(userId, out var current) && ReferenceEquals(current, pending))
            {
                _pending.Remove(userId);
                if (response is not null)
                    _cache.Set(CacheKey(userId), response, new MemoryCacheEntryOptions()
                        .SetAbsoluteExpiration(_cacheDuration)
                        .SetSize(1)
                        .AddExpirationToken(new CancellationChangeToken(_invalidation.Token)));
            }
            else
            {
                response = null;
            }

            pending.SetResult(response);
        }
    }

    /// <summary>
    /// Keyed by user alone; the company check happens when the cached reply is read.
    /// </summary>
    private static string CacheKey(Guid userId) => $"Elladex.Tenancy:access:{userId:D}";

    public void Dispose()
    {
        using var _ = _sync.EnterScope();
        // A second call returns here without touching the already disposed source.
        if (_disposed)
            return;
        _disposed = true;
        _pending.Clear();
        _invalidation.Cancel();
        _invalidation.Dispose();
    }
}
