// Stand-in for sign-in: puts the "sub" and "uuid_company_id" claims on HttpContext.User from the
// X-User-Id and X-Company-Id request headers. It checks nothing and is for the example only.
using System.Security.Claims;

namespace Elladex.Tenancy.Example;

/// <summary>
/// Заглушка входа: утверждения пользователя берутся из заголовков запроса.
/// </summary>
public static class StubSignInExtensions
{
    public static IApplicationBuilder UseStubSignIn(this IApplicationBuilder app)
    {
        return app.Use((context, next) =>
        {
            var claims = new List<Claim>();
            if (context.Request.Headers.TryGetValue("X-User-Id", out var userId))
                claims.Add(new Claim("sub", userId.ToString()));
            if (context.Request.Headers.TryGetValue("X-Company-Id", out var companyId))
                claims.Add(new Claim("uuid_company_id", companyId.ToString()));
            context.User = new ClaimsPrincipal(new ClaimsIdentity(claims, "Stub"));
            return next(context);
        });
    }
}
