/*
 * Hosts a small web example that puts a NATS connection, the request-reply client and tenant
 * access into dependency injection. Its two endpoints read the caller's claims, which
 * UseStubSignIn fills from request headers.
 */
using System.Security.Claims;
using Elladex.Nats;
using Elladex.Tenancy;
using Elladex.Tenancy.Example;
using NATS.Client.Core;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<INatsConnection>(new NatsConnection(new NatsOpts
{
    Url = builder.Configuration["Nats:Url"] ?? "nats://127.0.0.1:4222"
}));
builder.Services.AddSingleton<INssClient, NssClient>();
builder.Services.AddTenantAccess(options => builder.Configuration.GetSection("TenantAccess").Bind(options));

var app = builder.Build();
// This is added before the endpoints run, so HttpContext.User and the bound ClaimsPrincipal
// already carry the claims taken from the headers.
app.UseStubSignIn();

app.MapGet("/tenant", async (HttpContext context, ITenantAccessResolver resolver, CancellationToken ct) =>
{
    var resolution = await context.ResolveTenantAsync(resolver, ct);
    // Only Forbidden becomes 403. Any other status, such as no header, is returned as 200 with the
    // status name and the tenant id.
    return resolution.Status == TenantResolutionStatus.Forbidden
        ? Results.StatusCode(StatusCodes.Status403Forbidden)
        : Results.Ok(new { status = resolution.Status.ToString(), tenantId = resolution.TenantId });
});

app.MapGet("/subsidiaries", (ClaimsPrincipal user, ITenantAccessResolver resolver, CancellationToken ct) =>
{
    // A missing or malformed claim leaves the id as Guid.Empty instead of failing the request, and
    // that value goes to the resolver as it is.
    Guid.TryParse(user.FindFirstValue("sub"), out var userId);
    Guid.TryParse(user.FindFirstValue("uuid_company_id"), out var companyId);
    return resolver.GetSubsidiariesAsync(userId, companyId, ct);
});

app.Run();
