/*
 * Holds one operation's outcome; the private constructor allows creation only through Success or
 * Fail, each leaving the other field at its default.
 */
using Calvavio.Licensing.LicenseManager.Enums;

namespace Calvavio.Licensing.LicenseManager;

public class UploadResponse<T, TError>
{
    public bool IsSuccess { get; }
    public T? Value { get; }
    /// <summary>
    /// Check IsSuccess first: on success an enum TError still holds its first member, since default
    /// is zero.
    /// </summary>
    public TError? ErrorCode { get; }

    public static UploadResponse<T, TError> Success(T value)
        => new(true, value, default);

    public static UploadResponse<T, TError> Fail(TError errorCode)
        => new(false, default, errorCode);

    private UploadResponse(bool isSuccess, T? value, TError? errorCode)
    {
        IsSuccess = isSuccess;
        Value = value;
        ErrorCode = errorCode;
    }
}
