namespace Elladex.Messaging;

/// <summary>
/// Субъекты событий JetStream, на которые подписываются службы.
/// </summary>
public static class JetStreamSubjects
{
    /// <summary>
    /// События Staff об изменении компаний.
    /// </summary>
    public static class StaffCompanies
    {
        public const string Subject = "staff.companies.>";
    }
}
