// Stand-in for the Staff service: answers GetUserTenantAccessRequest on NatsSubjects.Staff.Subject
// from a JSON data file (user id to GetUserTenantAccessResponse), read again on each request.
using System.Text.Json;
using Elladex.Messaging.Staff.Companies;
using Elladex.Nats;
using NATS.Client.Core;

if (args.Length != 1)
{
    Console.Error.WriteLine("Использование: dotnet run --project stubs/Staff -- <файл данных .json>");
    return 2;
}

var url = Environment.GetEnvironmentVariable("NATS_URL") ?? "nats://127.0.0.1:4222";
await using var connection = new NatsConnection(new NatsOpts { Url = url });
await connection.ConnectAsync();
Console.WriteLine($"Заглушка Staff отвечает на {NatsSubjects.Staff.Subject} через {url}");
await foreach (var message in connection.SubscribeAsync<byte[]>(NatsSubjects.Staff.Subject,
                   serializer: NatsRawSerializer<byte[]>.Default))
{
    var request = JsonSerializer.Deserialize<GetUserTenantAccessRequest>(message.Data);
    var users = JsonSerializer.Deserialize<Dictionary<Guid, GetUserTenantAccessResponse>>(File.ReadAllBytes(args[0]));
    var result = request is not null && users is not null && users.TryGetValue(request.UserId, out var access)
        ? new NssResult<GetUserTenantAccessResponse> { Content = access }
        : new NssResult<GetUserTenantAccessResponse>
        {
            Error = new NssError { Message = $"Пользователь {request?.UserId} не найден" }
        };
    await message.ReplyAsync(JsonSerializer.SerializeToUtf8Bytes(result), serializer: NatsRawSerializer<byte[]>.Default);
}

return 0;
