namespace Elladex.Nats;

/// <summary>
/// Клиент запросов к службам по NATS request-reply.
/// </summary>
public interface INssClient
{
    /// <summary>
    /// Отправляет запрос на субъект службы и ждёт её ответа не дольше <paramref name="timeout" />.
    /// </summary>
    Task<NssResult<TResponse>> RequestReplyAsync<TRequest, TResponse>(string subject, TRequest request,
        TimeSpan timeout);
}

/// <summary>
/// Ответ службы: содержимое либо ошибка.
/// </summary>
public sealed class NssResult<T>
{
    public T? Content { get; init; }

    public NssError? Error { get; init; }
}

/// <summary>
/// Ошибка, которую вернула служба.
/// </summary>
public sealed class NssError
{
    public string Message { get; init; } = "";
}
