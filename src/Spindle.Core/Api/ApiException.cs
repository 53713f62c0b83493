using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Spindle.Core;

/// <summary>A request the server refused: its status code and the message it gave, in words the user can act on.</summary>
public sealed class ApiException(
    HttpStatusCode statusCode,
    string message,
    string? code = null,
    IReadOnlyDictionary<string, string[]>? errors = null,
    Exception? innerException = null) : Exception(message, innerException)
{
    public HttpStatusCode StatusCode { get; } = statusCode;

    /// <summary>The server's own name for the problem, where it gives one.</summary>
    public string? Code { get; } = code;

    /// <summary>The fields the server found wrong, each with its messages.</summary>
    public IReadOnlyDictionary<string, string[]> Errors { get; } = errors ?? new Dictionary<string, string[]>();

    /// <summary>Reads the problem the server described (title, detail, code, errors) from a failed response.</summary>
    public static async Task<ApiException> FromResponseAsync(HttpResponseMessage response, CancellationToken ct = default)
    {
        Problem? problem = null;
        try
        {
            // A missing or non-JSON body leaves problem null and falls through to the message
            // defaults. Cancellation is not caught, so it still propagates.
            problem = await response.Content.ReadFromJsonAsync<Problem>(SpindleApiClient.JsonOptions, ct);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException) { }

        // The message is taken from the detail, then the first field error, then the title, then
        // the reason phrase, then the status number, so it is never null.
        var message = problem?.Detail
            ?? problem?.Errors?.Values.SelectMany(m => m).FirstOrDefault()
            ?? problem?.Title
            ?? (string.IsNullOrEmpty(response.ReasonPhrase) ? $"The server answered {(int)response.StatusCode}." : response.ReasonPhrase);
        return new ApiException(response.StatusCode, message, problem?.Code, problem?.Errors);
    }

    private sealed record Problem(string? Title, string? Detail, string? Code, Dictionary<string, string[]>? Errors);
}
