/*
 * Event data pairing the HTTP status of a failed WebSocket authentication with a retry flag.
 */
using System.Net;

namespace Lorrirex;

public sealed class WebSocketAuthenticationFailedEventArgs(HttpStatusCode statusCode, bool willRetry) : EventArgs
{
    public HttpStatusCode StatusCode { get; } = statusCode;
    public bool WillRetry { get; } = willRetry;
}
