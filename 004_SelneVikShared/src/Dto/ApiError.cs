/*
 * Exception that carries a numeric status code and a short error code alongside its message.
 */
namespace SelneVik.Shared.Dto;

public sealed class ApiError(int statusCode, string code, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string Code { get; } = code;
}
