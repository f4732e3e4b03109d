namespace Elladex.Nats;

/// <summary>
/// Субъекты NATS, на которых службы отвечают на запросы.
/// </summary>
public static class NatsSubjects
{
    /// <summary>
    /// Служба Staff.
    /// </summary>
    public static class Staff
    {
        public const string Subject = "staff";
    }
}
