namespace Elladex.Messaging.Staff.Companies;

/// <summary>
/// Запрос к Staff о компаниях, от имени которых может работать пользователь.
/// </summary>
public sealed class GetUserTenantAccessRequest
{
    public Guid UserId { get; init; }
}

/// <summary>
/// Ответ Staff: компания пользователя и её дочерние компании.
/// </summary>
public sealed class GetUserTenantAccessResponse
{
    public Guid CompanyId { get; init; }

    public IReadOnlyCollection<Guid> SubsidiaryCompanyIds { get; init; } = [];
}
