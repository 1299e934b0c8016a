using System.Net;

namespace GI_Subtitles.Services.Network;

/// <summary>
/// Non-HTTP / non-success from the Community API, as a type the caller can
/// sort without parsing the message.
/// </summary>
public class ApiException : Exception
{
    /// <summary>
    /// The base for every failure below, so a caller can catch one type for "the suggestion did not
    /// go through".
    /// </summary>
    public ApiException(string message) : base(message) { }
    public ApiException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>401: the key stored here is not what the server holds.</summary>
public sealed class UnauthorizedException : ApiException
{
    public UnauthorizedException(string message) : base(message) { }
}

/// <summary>403: the key is recognised but may not write.</summary>
public sealed class ForbiddenException : ApiException
{
    public ForbiddenException(string message) : base(message) { }
}

/// <summary>No response: server unreachable, timeout, TLS, DNS.</summary>
public sealed class ApiUnavailableException : ApiException
{
    /// <summary>
    /// Always carries the underlying exception, because the cause (timeout, TLS, DNS) is only in
    /// the inner exception.
    /// </summary>
    public ApiUnavailableException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>A rejected request, with the status code and the server's error
/// when it sent one.</summary>
public sealed class ApiValidationException : ApiException
{
    public HttpStatusCode StatusCode { get; }
    public ApiError? Error { get; }

    /// <summary>
    /// The message falls back to the bare code, such as "HTTP 422", when the server sent no
    /// readable error.
    /// </summary>
    public ApiValidationException(HttpStatusCode statusCode, ApiError? error)
        : base(error?.Describe() ?? $"HTTP {(int)statusCode}")
    {
        StatusCode = statusCode;
        Error = error;
    }
}

/// <summary>The protected API key could not be read back on this machine.</summary>
public sealed class FileProtectionKeyUnavailableException : ApiException
{
    public FileProtectionKeyUnavailableException(string message) : base(message) { }
}

/// <summary>
/// The server reports this build's scheme as retired.
/// </summary>
public sealed class SchemeRetiredException : ApiException
{
    public SchemeRetiredException(string message) : base(message) { }
}

/// <summary>429: how long to wait before the next attempt.</summary>
public sealed class RateLimitedException : ApiException
{
    public TimeSpan RetryAfter { get; }
    /// <summary>
    /// N0 rounds to whole seconds with the current culture's digit grouping, so 90.4 s reads "90"
    /// and 1200 s may read "1,200". RetryAfter keeps the exact span.
    /// </summary>
    public RateLimitedException(TimeSpan retryAfter)
        : base($"Rate-limited; retry after {retryAfter.TotalSeconds:N0} s") => RetryAfter = retryAfter;
}
