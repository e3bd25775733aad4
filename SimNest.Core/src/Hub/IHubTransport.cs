/*
 * Models the hub link as a text-message channel: the factory creates a transport, which connects
 * to a URI, sends and receives strings, closes, and is disposable.
 */
namespace SimNest.Core.Hub
{
    /// <summary>
    /// 与 Hub 之间的传输层。
    /// </summary>
    public interface IHubTransport : IDisposable
    {
        Task ConnectAsync(Uri uri, CancellationToken ct);
        Task SendAsync(string text, CancellationToken ct);
        Task<string?> ReceiveAsync(CancellationToken ct);
        Task CloseAsync(CancellationToken ct);
    }

    /// <summary>
    /// 传输工厂。
    /// </summary>
    public interface IHubTransportFactory
    {
        IHubTransport Create();
    }
}
