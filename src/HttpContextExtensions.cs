using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace Elladex.Tenancy;

/// <summary>
/// Расширения <see cref="HttpContext" /> для работы с mesh-контуром тенанта.
/// </summary>
public static class HttpContextExtensions
{
    /// <summary>
    /// Проверяет право пользователя открыть заголовок тенанта запроса.
    /// </summary>
    /// <param name="context">HTTP-контекст текущего запроса.</param>
    /// <param name="resolver">Сервис проверки прав доступа к компаниям.</param>
    /// <param name="ct">Токен отмены операции.</param>
    /// <returns>Результат проверки готов к возврату вызывающему HTTP-слою.</returns>
    public static async Task<TenantResolution> ResolveTenantAsync(
        this HttpContext context,
        ITenantAccessResolver resolver,
        CancellationToken ct)
    {
        // A missing header means the caller stays in its own company. A header that is present but
        // malformed or repeated is refused, not treated as absent.
        if (!context.Request.Headers.ContainsKey(TenantHeader.Name))
            return TenantResolution.NoHeader;

        if (!TenantHeader.TryGetRequestedTenant(context.Request, out var requestedTenantId)
           || !Guid.TryParse(context.User.FindFirstValue("uuid_company_id"), out var userCompanyId))
            return TenantResolution.Forbidden;

        // "sub" is read first and NameIdentifier is the fallback. If neither holds a GUID, userId
        // stays Guid.Empty and is refused below.
        if (!Guid.TryParse(context.User.FindFirstValue("sub"), out var userId))
            Guid.TryParse(context.User.FindFirstValue(ClaimTypes.NameIdentifier), out userId);
        if (userId == Guid.Empty || userCompanyId == Guid.Empty)
            return TenantResolution.Forbidden;

        return await resolver.CanAccessAsync(userId, userCompanyId, requestedTenantId, ct)
            ? TenantResolution.Allowed(requestedTenantId)
            : TenantResolution.Forbidden;
    }
}
