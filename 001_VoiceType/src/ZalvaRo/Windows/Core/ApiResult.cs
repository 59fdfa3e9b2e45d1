/*
 * Wraps a call's outcome as either a value or an ApiError; Ok is true only when no error was set.
 */
namespace ZalvaRo.Windows.Core;

public record ApiError(ApiErrorKind Kind, string Message, int Status = 0)
{
    public bool CanRetry => Kind is ApiErrorKind.Offline or ApiErrorKind.Server or ApiErrorKind.Busy;
}

public sealed class ApiResult<T>
{
    public T? Value { get; private init; }
    public ApiError? Error { get; private init; }
    /// <summary>
    /// A Success with a null value still counts as Ok.
    /// </summary>
    public bool Ok => Error is null;

    public static ApiResult<T> Success(T value) => new() { Value = value };
    public static ApiResult<T> Fail(ApiError error) => new() { Error = error };
}
