namespace Dalrotix.Licensing.Desktop.Api.Client.Abstractions
{
  /// <summary>
  /// Outcome of one licensing-service call: the value on success, otherwise the error text; the HTTP
  /// status code when a response arrived (none for network errors and timeouts).
  /// </summary>
  public sealed class Result<T>
  {
    private Result(bool isSuccess, T? value, string? error, int? statusCode)
    {
      IsSuccess = isSuccess;
      Value = value;
      Error = error;
      StatusCode = statusCode;
    }

    public bool IsSuccess { get; }
    public T? Value { get; }
    public string? Error { get; }
    public int? StatusCode { get; }

    public static Result<T> Success(T value, int statusCode) => new(true, value, null, statusCode);

    public static Result<T> Failure(string error, int? statusCode = null) => new(false, default, error, statusCode);
  }
}
