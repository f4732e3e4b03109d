/*
 * Tests the tenant access library end to end: each test builds its own host the way a calling
 * service would, pointed at the fixture's nats-server, while the test itself plays Staff. The fake
 * Staff is steered through shared fields: _staffData gives the answer per user, _staffError turns
 * every answer into an error, _staffGate holds replies until released, and _staffRequests counts
 * requests so tests can tell cached results from fresh ones. xUnit makes a new instance per test,
 * so these fields and the host start over each time, while the server is shared through the class
 * fixture. Until a test calls StartStaffAsync, requests to Staff have no responder.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Text.Json;
using Elladex.Messaging.Staff.Companies;
using Elladex.Nats;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using NATS.Client.Core;

namespace Elladex.Tenancy.Tests;

/// <summary>
/// Задачи библиотеки через хост, собранный как у вызывающей службы, настоящий nats-server и Staff из теста.
/// </summary>
public sealed class TenantAccessTests : IClassFixture<NatsServerFixture>, IAsyncLifetime
{
    /// <summary>
    /// These are static, so they are random per run and shared by every test in the class.
    /// </summary>
    private static readonly Guid UserId = Guid.NewGuid();
    private static readonly Guid OtherUserId = Guid.NewGuid();
    private static readonly Guid CompanyId = Guid.NewGuid();
    private static readonly Guid SubsidiaryId = Guid.NewGuid();
    private static readonly Guid StrangerId = Guid.NewGuid();

    private readonly NatsServerFixture _nats;
    private readonly NatsConnection _connection;
    /// <summary>
    /// This is concurrent because reply tasks read it in the background while a test rewrites
    /// entries.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, GetUserTenantAccessResponse> _staffData = new();
    /// <summary>
    /// It starts completed, so replies go out at once. A test swaps in an uncompleted source to
    /// hold replies, and RunContinuationsAsynchronously stops SetResult from running the held
    /// replies inline on the test's thread.
    /// </summary>
    private TaskCompletionSource _staffGate = new();
    private string? _staffError;
    /// <summary>
    /// The subscription loop increments this with Interlocked. Tests compare it to check whether a
    /// result came from the cache or from a new request to Staff.
    /// </summary>
    private int _staffRequests;
    private IHost _host = null!;

    public TenantAccessTests(NatsServerFixture nats)
    {
        _nats = nats;
        // This is the test's own connection, separate from the host's. It plays Staff and
        // publishes events, and DisposeAsync disposes it.
        _connection = new NatsConnection(new NatsOpts { Url = nats.Url });
        _staffGate.SetResult();
        // Both users start with the same access, so the events test can show that dropping one
        // user leaves the other's cached result in place.
        _staffData[UserId] = Access(CompanyId, SubsidiaryId);
        _staffData[OtherUserId] = Access(CompanyId, SubsidiaryId);
    }

    /// <summary>
    /// This reads from the current host each time, because StartHostAsync assigns _host in
    /// InitializeAsync.
    /// </summary>
    private ITenantAccessResolver Resolver => _host.Services.GetRequiredService<ITenantAccessResolver>();

    public async Task InitializeAsync()
    {
        _host = await StartHostAsync(_ => { });
    }

    public async Task DisposeAsync()
    {
        // This releases any replies still held by the gate, so their tasks can finish during
        // teardown.
        _staffGate.TrySetResult();
        await _host.StopAsync();
        _host.Dispose();
        await _connection.DisposeAsync();
    }

    [Fact]
    public async Task AddTenantAccess_RegistersOneResolverAndRefusesNonPositiveCacheDuration()
    {
        // Asking for the concrete type and for the interface must give the same instance.
        Assert.Same(_host.Services.GetRequiredService<TenantAccessResolver>(), Resolver);
        Assert.Equal(TimeSpan.FromMinutes(5),
            _host.Services.GetRequiredService<IOptions<TenantAccessOptions>>().Value.CacheDuration);
        Assert.Contains(_host.Services.GetServices<IHostedService>(), service => service is TenantAccessInvalidationService);

        // A zero CacheDuration fails options validation while the host starts.
        await Assert.ThrowsAsync<OptionsValidationException>(() =>
            StartHostAsync(options => options.CacheDuration = TimeSpan.Zero));
    }

    [Fact]
    public async Task ResolveTenantAsync_GivesNoHeaderAllowedOrForbidden()
    {
        await StartStaffAsync();

        // An empty array means the header is missing, because ResolveAsync then sets no header.
        Assert.Equal(TenantResolution.NoHeader, await ResolveAsync([], Claims()));
        Assert.Equal(TenantResolution.Allowed(SubsidiaryId), await ResolveAsync([SubsidiaryId.ToString()], Claims()));
        Assert.Equal(TenantResolution.Forbidden, await ResolveAsync([StrangerId.ToString()], Claims()));
    }

    [Fact]
    public async Task ResolveTenantAsync_ForbidsMalformedHeadersAndClaims()
    {
        await StartStaffAsync();
        var own = CompanyId.ToString();

        // Two values are refused even when they are equal, and so are a non-Guid and Guid.Empty.
        Assert.Equal(TenantResolution.Forbidden, await ResolveAsync([own, own], Claims()));
        Assert.Equal(TenantResolution.Forbidden, await ResolveAsync(["not-a-guid"], Claims()));
        Assert.Equal(TenantResolution.Forbidden, await ResolveAsync([Guid.Empty.ToString()], Claims()));
        // Without either claim the request is refused, even for the user's own company.
        Assert.Equal(TenantResolution.Forbidden,
            await ResolveAsync([own], [new Claim("sub", UserId.ToString())]));
        Assert.Equal(TenantResolution.Forbidden,
            await ResolveAsync([own], [new Claim("uuid_company_id", own)]));
        // The user id is also accepted from ClaimTypes.NameIdentifier in place of "sub".
        Assert.Equal(TenantResolution.Allowed(SubsidiaryId), await ResolveAsync([SubsidiaryId.ToString()],
            [new Claim(ClaimTypes.NameIdentifier, UserId.ToString()), new Claim("uuid_company_id", own)]));
    }

    [Fact]
    public async Task CanAccessAsync_AsksStaffOnceAndAllowsOnlySubsidiaries()
    {
        await StartStaffAsync();

        Assert.True(await Resolver.CanAccessAsync(UserId, CompanyId, SubsidiaryId));
        Assert.False(await Resolver.CanAccessAsync(UserId, CompanyId, StrangerId));
        // Both checks together cost one request, because the second is answered from what the
        // first cached for this user.
        Assert.Equal(1, _staffRequests);
    }

    [Fact]
    public async Task CanAccessAsync_AllowsOwnCompanyWithoutStaffAndDoesNotCacheNoResponder()
    {
        // The own company is allowed while Staff is not running. The subsidiary is refused when
        // there is no responder, and that result is not cached, since it turns true once Staff
        // starts.
        Assert.True(await Resolver.CanAccessAsync(UserId, CompanyId, CompanyId));
        Assert.False(await Resolver.CanAccessAsync(UserId, CompanyId, SubsidiaryId));

        await StartStaffAsync();
        Assert.True(await Resolver.CanAccessAsync(UserId, CompanyId, SubsidiaryId));
    }

    [Fact]
    public async Task CanAccessAsync_DoesNotCacheStaffError()
    {
        await StartStaffAsync();
        _staffError = "Staff недоступен";
        Assert.False(await Resolver.CanAccessAsync(UserId, CompanyId, SubsidiaryId));

        _staffError = null;
        Assert.True(await Resolver.CanAccessAsync(UserId, CompanyId, SubsidiaryId));
        // Two requests show that the error answer was not cached.
        Assert.Equal(2, _staffRequests);
    }

    [Fact]
    public async Task CanAccessAsync_ConcurrentCallersShareOneRequest()
    {
        await StartStaffAsync();
        // The gate is replaced after StartStaffAsync, so the five calls are all waiting on the
        // held reply, and the count shows they share one request.
        _staffGate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        var calls = Enumerable.Range(0, 5).Select(_ => Resolver.CanAccessAsync(UserId, CompanyId, SubsidiaryId)).ToArray();
        _staffGate.SetResult();

        Assert.All(await Task.WhenAll(calls), Assert.True);
        Assert.Equal(1, _staffRequests);
    }

    [Fact]
    public async Task GetSubsidiariesAsync_GivesStaffListOnlyForClaimedCompany()
    {
        await StartStaffAsync();

        Assert.Equal([SubsidiaryId], await Resolver.GetSubsidiariesAsync(UserId, CompanyId));
        // The list is returned only when the company passed matches Staff's CompanyId. StrangerId
        // gets an empty list.
        Assert.Empty(await Resolver.GetSubsidiariesAsync(UserId, StrangerId));
    }

    [Fact]
    public async Task Events_DropOneUserOrEveryone()
    {
        await StartStaffAsync();
        Assert.True(await Resolver.CanAccessAsync(UserId, CompanyId, SubsidiaryId));
        Assert.True(await Resolver.CanAccessAsync(OtherUserId, CompanyId, SubsidiaryId));
        // Staff now reports no subsidiaries, but the cached true results stay until an event drops
        // them.
        _staffData[UserId] = Access(CompanyId);
        _staffData[OtherUserId] = Access(CompanyId);

        // The publish is repeated inside EventuallyAsync because the host's subscription may not
        // be ready yet, and core NATS gives earlier messages to no one. A subject ending in a
        // non-Guid is sent as well, to show it does not stop the valid one from taking effect.
        Assert.True(await EventuallyAsync(async () =>
        {
            await _connection.PublishAsync("staff.tenant_access_changed.not-a-guid", Array.Empty<byte>());
            await _connection.PublishAsync($"staff.tenant_access_changed.{UserId}", Array.Empty<byte>());
            return !await Resolver.CanAccessAsync(UserId, CompanyId, SubsidiaryId);
        }));
        // OtherUserId is still answered from the cache, although its Staff data has changed.
        Assert.True(await Resolver.CanAccessAsync(OtherUserId, CompanyId, SubsidiaryId));

        Assert.True(await EventuallyAsync(async () =>
        {
            // This subject lies under staff.companies.> and drops the cached access of every user.
            await _connection.PublishAsync("staff.companies.changed", Array.Empty<byte>());
            return !await Resolver.CanAccessAsync(OtherUserId, CompanyId, SubsidiaryId);
        }));
    }

    [Fact]
    public async Task FetchInFlight_GivesNothingAfterInvalidateOrDispose()
    {
        await StartStaffAsync();
        var resolver = _host.Services.GetRequiredService<TenantAccessResolver>();
        _staffGate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        var invalidated = resolver.CanAccessAsync(UserId, CompanyId, SubsidiaryId);
        // The test waits until the request has reached Staff before invalidating. The reply then
        // carries access, yet the call still gives false.
        Assert.True(await EventuallyAsync(() => Task.FromResult(_staffRequests == 1)));
        resolver.Invalidate(UserId);
        _staffGate.SetResult();
        Assert.False(await invalidated);

        _staffGate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var disposed = resolver.CanAccessAsync(OtherUserId, CompanyId, SubsidiaryId);
        Assert.True(await EventuallyAsync(() => Task.FromResult(_staffRequests == 2)));
        // Dispose during a held fetch works the same way: the late reply does not turn into
        // access.
        resolver.Dispose();
        _staffGate.SetResult();
        Assert.False(await disposed);
    }

    /// <summary>
    /// The host is built like a calling service's. configure lets a test change options, and here
    /// validation errors appear.
    /// </summary>
    private async Task<IHost> StartHostAsync(Action<TenantAccessOptions> configure)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddSingleton<INatsConnection>(new NatsConnection(new NatsOpts { Url = _nats.Url }));
        builder.Services.AddSingleton<INssClient, NssClient>();
        builder.Services.AddTenantAccess(configure);
        var host = builder.Build();
        await host.StartAsync();
        return host;
    }

    /// <summary>
    /// Plays Staff on its subject: counts the requests and answers from _staffData, or with _staffError.
    /// </summary>
    private async Task StartStaffAsync()
    {
        var subscription = await _connection.SubscribeCoreAsync(NatsSubjects.Staff.Subject,
            serializer: NatsRawSerializer<byte[]>.Default);
        // The ping round trip makes sure the server has handled the subscription before any test
        // sends a request, so the first request finds a responder.
        await _connection.PingAsync();
        _ = Task.Run(async () =>
        {
            await foreach (var message in subscription.Msgs.ReadAllAsync())
            {
                Interlocked.Increment(ref _staffRequests);
                // Each reply runs as its own task, so a held gate does not stop the loop from
                // counting later requests. The concurrency and in-flight tests rely on this.
                _ = ReplyAsync(message);
            }
        });

        async Task ReplyAsync(NatsMsg<byte[]> message)
        {
            // The field is read when the reply task runs, so it uses whichever gate the test
            // installed last.
            await _staffGate.Task;
            var request = JsonSerializer.Deserialize<GetUserTenantAccessRequest>(message.Data)!;
            // Every requested user must be in _staffData. The indexer throws for other users, and
            // then no reply is sent.
            var result = _staffError is null
                ? new NssResult<GetUserTenantAccessResponse> { Content = _staffData[request.UserId] }
                : new NssResult<GetUserTenantAccessResponse> { Error = new NssError { Message = _staffError } };
            await message.ReplyAsync(JsonSerializer.SerializeToUtf8Bytes(result),
                serializer: NatsRawSerializer<byte[]>.Default);
        }
    }

    private async Task<TenantResolution> ResolveAsync(string[] headerValues, Claim[] claims)
    {
        var context = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(claims)) };
        // The header is set only when values are given, so an empty array means the header is
        // absent rather than empty.
        if (headerValues.Length > 0)
            context.Request.Headers[TenantHeader.Name] = headerValues;
        return await context.ResolveTenantAsync(Resolver, CancellationToken.None);
    }

    private static Claim[] Claims() =>
        [new Claim("sub", UserId.ToString()), new Claim("uuid_company_id", CompanyId.ToString())];

    private static GetUserTenantAccessResponse Access(Guid companyId, params Guid[] subsidiaries) =>
        new() { CompanyId = companyId, SubsidiaryCompanyIds = subsidiaries };

    /// <summary>
    /// Polls up to 100 times, 50 ms apart, which is about five seconds, and gives false if the
    /// condition never holds.
    /// </summary>
    private static async Task<bool> EventuallyAsync(Func<Task<bool>> condition)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            if (await condition())
                return true;
            await Task.Delay(50);
        }

        return false;
    }
}
