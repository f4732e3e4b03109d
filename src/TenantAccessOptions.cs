namespace Elladex.Tenancy;

/// <summary>
/// Настройки локального кэша прав пользователя на компании тенанта.
/// </summary>
public class TenantAccessOptions
{
    /// <summary>
    /// Срок жизни записи о правах пользователя; сбрасывается раньше по событию NATS.
    /// </summary>
    public TimeSpan CacheDuration { get; set; } = TimeSpan.FromMinutes(5);
}
