using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Elladex.Tenancy;

/// <summary>
/// Регистрация кэширующего NATS-резолвера прав на компании тенанта.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Регистрирует <see cref="ITenantAccessResolver" /> и фоновую службу сброса кэша прав.
    /// </summary>
    /// <param name="services">Контейнер служб приложения.</param>
    /// <param name="configure">Настройка кэша прав доступа.</param>
    /// <returns>Контейнер служб с подключённым резолвером прав доступа.</returns>
    public static IServiceCollection AddTenantAccess(this IServiceCollection services,
        Action<TenantAccessOptions>? configure = null)
    {
        services.AddMemoryCache();
        // ValidateOnStart makes a zero or negative CacheDuration fail when the host starts instead
        // of at the first request.
        var options = services.AddOptions<TenantAccessOptions>()
           .Validate(value => value.CacheDuration > TimeSpan.Zero, "Срок кэширования прав должен быть положительным")
           .ValidateOnStart();
        if (configure is not null)
            options.Configure(configure);
        // The concrete resolver is registered once and the interface is forwarded to it, so the
        // invalidation service and callers share one cache and one pending map.
        services.TryAddSingleton<TenantAccessResolver>();
        services.TryAddSingleton<ITenantAccessResolver>(provider =>
            provider.GetRequiredService<TenantAccessResolver>());
        services.AddHostedService<TenantAccessInvalidationService>();
        return services;
    }
}
