/*
 * Serves the MCP JSON-RPC server over HTTP. HandleAsync accepts only POST, reads the whole body as
 * UTF-8 and passes it, with the Mcp-Session-Id header, to HandleJsonAsync. HandleJsonAsync parses
 * the body as one message or a batch, sends each object to BrinoRexMcpServer and picks the status
 * code. A session id is minted or kept only by initialize messages and is returned in the same
 * header; later requests must send it back for the server to find a bound session. A JSON body is
 * written only when at least one message produced a reply.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace BrinoRex.AI.Runtime.Tools;

/// <summary>The MCP streamable-HTTP endpoint: one JSON-RPC message (or batch) per POST.</summary>
public interface IBrinoRexMcpHttpEndpoint
{
    Task HandleAsync(HttpContext context);
}

/// <summary>
/// Serves <see cref="BrinoRexMcpServer"/> over HTTP POST. The session id travels in the
/// <c>Mcp-Session-Id</c> header; <c>initialize</c> keeps the one the client names (an agent CLI
/// names its run's session), else hands out a new one.
/// </summary>
public sealed class BrinoRexMcpHttpEndpoint : IBrinoRexMcpHttpEndpoint
{
    public const string SessionHeader = "Mcp-Session-Id";

    private readonly BrinoRexMcpServer _server;

    public BrinoRexMcpHttpEndpoint(BrinoRexMcpServer server)
    {
        _server = server ?? throw new ArgumentNullException(nameof(server));
    }

    public async Task HandleAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!HttpMethods.IsPost(context.Request.Method))
        {
            context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            context.Response.Headers.Allow = "POST";
            return;
        }

        string body;
        using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
            body = await reader.ReadToEndAsync(context.RequestAborted).ConfigureAwait(false);

        // A missing or empty header is passed on as null, meaning the request belongs to no
        // session.
        var sessionId = context.Request.Headers[SessionHeader].ToString();
        var (status, reply, newSession) = await HandleJsonAsync(body, string.IsNullOrEmpty(sessionId) ? null : sessionId, context.RequestAborted).ConfigureAwait(false);
        context.Response.StatusCode = status;
        if (newSession is not null)
            context.Response.Headers[SessionHeader] = newSession;
        if (reply is not null)
        {
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(reply, context.RequestAborted).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Handles one POST body: status code, reply JSON (null when only notifications came) and the
    /// session id handed out by <c>initialize</c>.
    /// </summary>
    public async Task<(int Status, string? Reply, string? NewSessionId)> HandleJsonAsync(
        string body, string? sessionId, CancellationToken cancellationToken = default)
    {
        JsonNode? parsed;
        try
        {
            // A blank body gives null, which falls to the default case and returns 400. Malformed
            // JSON returns 400 with a JSON-RPC parse error (code -32700, id null).
            parsed = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body);
        }
        catch (JsonException ex)
        {
            return (StatusCodes.Status400BadRequest, ParseError(ex.Message), null);
        }

        string? newSession = null;
        switch (parsed)
        {
            case JsonObject single:
                // initialize keeps an id the client named (header "abc" gives newSession "abc") or
                // else mints a 32-hex-digit GUID. Either way the id is echoed in the response
                // header and used for this message.
                if (IsInitialize(single))
                    sessionId = newSession = sessionId ?? Guid.NewGuid().ToString("N");
                var reply = await _server.HandleAsync(single, sessionId, cancellationToken).ConfigureAwait(false);
                // A null reply means the message was a notification, so the response is 202 with
                // no body.
                return reply is null
                    ? (StatusCodes.Status202Accepted, null, newSession)
                    : (StatusCodes.Status200OK, reply.ToJsonString(), newSession);

            case JsonArray batch when batch.Count > 0:
                var replies = new JsonArray();
                foreach (var item in batch)
                {
                    if (item is not JsonObject message)
                    {
                        // A batch entry that is not an object gets its own parse-error entry, and
                        // the other items still run.
                        replies.Add(JsonNode.Parse(ParseError("Batch items must be objects.")));
                        continue;
                    }

                    // Later items in the same batch see the session id set by an earlier
                    // initialize.
                    if (IsInitialize(message))
                        sessionId = newSession = sessionId ?? Guid.NewGuid().ToString("N");
                    if (await _server.HandleAsync(message, sessionId, cancellationToken).ConfigureAwait(false) is { } r)
                        replies.Add(r);
                }

                // A batch of only notifications returns 202 with no body; otherwise the replies go
                // back as one JSON array in item order.
                return replies.Count == 0
                    ? (StatusCodes.Status202Accepted, null, newSession)
                    : (StatusCodes.Status200OK, replies.ToJsonString(), newSession);

            default:
                return (StatusCodes.Status400BadRequest, ParseError("The body must be a JSON-RPC object or a non-empty batch."), null);
        }
    }

    private static bool IsInitialize(JsonObject message) =>
        message["method"] is JsonValue v && v.TryGetValue<string>(out var m) && m == "initialize";

    private static string ParseError(string message) => new JsonObject
    {
        ["jsonrpc"] = "2.0",
        ["id"] = null,
        ["error"] = new JsonObject { ["code"] = -32700, ["message"] = "Parse error: " + message },
    }.ToJsonString();
}
