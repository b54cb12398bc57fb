/*
 * Exception for a refused WebSocket handshake; the message gives the status as number and name,
 * e.g. "(401 Unauthorized)".
 */
using System.Net;

namespace Lorrirex;

public sealed class WebSocketAuthenticationException(
    HttpStatusCode statusCode,
    Exception? innerException = null)
    : Exception($"The server rejected the WebSocket handshake ({(int)statusCode} {statusCode}).", innerException)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}
