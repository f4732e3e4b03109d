/*
 * Async contract: may a user, given their own company, access a target company, and which
 * subsidiary company ids apply to them.
 */
namespace Elladex.Tenancy;

public interface ITenantAccessResolver
{
    Task<bool> CanAccessAsync(Guid userId, Guid userCompanyId, Guid targetCompanyId, CancellationToken ct = default);
    Task<IReadOnlyCollection<Guid>> GetSubsidiariesAsync(Guid userId, Guid userCompanyId, CancellationToken ct = default);
}
