/*
 * Outcome of tenant resolution: no header supplied, access allowed, or access forbidden.
 */
namespace Elladex.Tenancy;

public enum TenantResolutionStatus
{
    NoHeader,
    Allowed,
    Forbidden
}
