/*
 * Bundles what a client session uses: HTTP clients, screen capture, input handling and optional
 * callbacks.
 */
using System.Text.Json;

namespace RemoteSupport2528;

internal sealed record ClientRuntime(HttpClient Control, HttpClient Bulk, Func<Rectangle,int,int,Task<string>> Capture, Action<JsonElement,Rectangle> Input, string? ReceiveDirectory = null, Action<string>? EndNotice = null, Func<string,Task>? ChangeCapture = null);
