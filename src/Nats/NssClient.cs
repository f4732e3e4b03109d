using System.Text.Json;
using NATS.Client.Core;

namespace Elladex.Nats;

/// <summary>
/// <see cref="INssClient" /> поверх <see cref="INatsConnection" />: запрос и ответ передаются как JSON.
/// </summary>
public sealed class NssClient : INssClient
{
    private readonly INatsConnection _connection;

    public NssClient(INatsConnection connection)
    {
        _connection = connection;
    }

    public async Task<NssResult<TResponse>> RequestReplyAsync<TRequest, TResponse>(string subject, TRequest request,
        TimeSpan timeout)
    {
        // A time-out throws NatsNoReplyException and a missing responder NatsNoRespondersException.
        var reply = await _connection.RequestAsync(subject, JsonSerializer.SerializeToUtf8Bytes(request),
            requestSerializer: NatsRawSerializer<byte[]>.Default, replySerializer: NatsRawSerializer<byte[]>.Default,
            replyOpts: new NatsSubOpts { Timeout = timeout, ThrowIfNoResponders = true });
        return JsonSerializer.Deserialize<NssResult<TResponse>>(reply.Data)
               ?? throw new InvalidDataException($"Пустой ответ на субъекте {subject}");
    }
}
