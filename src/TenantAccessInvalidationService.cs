/*
 * Listens on two NATS subjects and drops entries from the shared resolver's access cache. A
 * message on the per-user access-changed subject evicts only the user named by its last subject
 * token, while any message on the staff companies subject clears every entry. Each listener
 * resubscribes in a loop after its subscription ends or fails, with a 5-second pause between
 * attempts.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NATS.Client.Core;
using Elladex.Messaging;

namespace Elladex.Tenancy;

/// <summary>
/// Сбрасывает локальный кэш при событиях изменения доступа к компаниям.
/// </summary>
public sealed class TenantAccessInvalidationService : BackgroundService
{
    /// <summary>
    /// The trailing wildcard matches exactly one token, which the loop reads as the user id.
    /// </summary>
    private const string TenantAccessChangedSubject = "staff.tenant_access_changed.*";

    private readonly INatsConnection _connection;
    private readonly ILogger<TenantAccessInvalidationService> _logger;
    private readonly TenantAccessResolver _resolver;

    public TenantAccessInvalidationService(INatsConnection connection, TenantAccessResolver resolver,
        ILogger<TenantAccessInvalidationService> logger)
    {
        _connection = connection;
        _resolver = resolver;
        _logger = logger;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Completes only when both listeners have left their loops, normally on the stopping
        // token.
        return Task.WhenAll(ListenAsync(TenantAccessChangedSubject, stoppingToken),
            ListenAsync(JetStreamSubjects.StaffCompanies.Subject, stoppingToken));
    }

    private async Task ListenAsync(string subject, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await foreach (var message in _connection.SubscribeAsync<byte[]>(subject,
                                   serializer: NatsRawSerializer<byte[]>.Default, cancellationToken: ct))
                    if (subject == TenantAccessChangedSubject)
                    {
                        // Without a dot, LastIndexOf gives -1 and the slice is the whole subject,
                        // which then fails the strict hyphenated "D" parse and is ignored.
                        var lastSeparator = message.Subject.LastIndexOf('.');
                        if (Guid.TryParseExact(message.Subject[(lastSeparator + 1)..], "D", out var userId)
                            && userId != Guid.Empty)
                            _resolver.Invalidate(userId);
                    }
                    else
                    {
                        // The payload is never read; every message on this subject clears all
                        // entries.
                        _resolver.InvalidateAll();
                    }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Подписка на сброс прав {Subject} прервана; повтор через 5 секунд", subject);
            }

            // Events published while unsubscribed were missed, so every cached answer is dropped
            // before resubscribing, except on shutdown.
            if (!ct.IsCancellationRequested)
                _resolver.InvalidateAll();
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
        }
    }
}
