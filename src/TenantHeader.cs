using Microsoft.AspNetCore.Http;

namespace Elladex.Tenancy;

/// <summary>
/// Заголовок арендатора в HTTP-запросе.
/// </summary>
public static class TenantHeader
{
    public const string Name = "X-TenantId";

    /// <summary>
    /// Succeeds only for exactly one header value that parses as a non-empty GUID; repeated
    /// headers, bad text or the empty GUID return false.
    /// </summary>
    public static bool TryGetRequestedTenant(HttpRequest request, out Guid tenantId)
    {
        tenantId = Guid.Empty;
        return request.Headers.TryGetValue(Name, out var values)
               && values.Count == 1
               && Guid.TryParse(values[0], out tenantId)
               && tenantId != Guid.Empty;
    }
}
