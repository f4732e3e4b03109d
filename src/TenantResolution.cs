namespace Elladex.Tenancy;

/// <summary>
/// Результат разрешения заголовка тенанта относительно прав текущего пользователя.
/// </summary>
public sealed record TenantResolution
{
    /// <summary>
    /// The private constructor limits results to the three factory shapes. TenantId is set only for
    /// Allowed; NoHeader and Forbidden share single instances.
    /// </summary>
    private TenantResolution(TenantResolutionStatus status, Guid? tenantId = null)
    {
        Status = status;
        TenantId = tenantId;
    }

    public TenantResolutionStatus Status { get; }

    public Guid? TenantId { get; }

    /// <summary>
    /// Доступ разрешён; <see cref="TenantId" /> — тенант для ответа.
    /// </summary>
    public static TenantResolution Allowed(Guid tenantId)
    {
        return new TenantResolution(TenantResolutionStatus.Allowed, tenantId);
    }

    /// <summary>
    /// Заголовок не передан — клиент работает со своим контуром пользователя.
    /// </summary>
    public static TenantResolution NoHeader { get; } = new(TenantResolutionStatus.NoHeader);

    /// <summary>
    /// Заголовок передан, но доступ запрещён, Staff недоступен либо нарушен контракт ответа Staff.
    /// </summary>
    public static TenantResolution Forbidden { get; } = new(TenantResolutionStatus.Forbidden);
}
