// Stand-in for the maker's API response wrapper (namespace Zaltatec.API): the result, the HTTP
// status as ResponseCode, the data and the server's error data.
using System.Net;

namespace Zaltatec.API;

public enum APIResponseResult { Success, Error }

/// <summary>Values equal the HTTP status codes, so the two convert by a cast.</summary>
public enum ResponseCode
{
    Undefined = 0,
    Unauthorized = 401,
}

public class APIResponse
{
    public APIResponse(APIResponseResult result, ResponseCode responseCode, ErrorData? errorData = null)
    {
        Result = result;
        ResponseCode = responseCode;
        ErrorData = errorData;
    }

    public APIResponse(APIResponseResult result, HttpStatusCode responseCode, ErrorData? errorData = null)
        : this(result, (ResponseCode)responseCode, errorData)
    {
    }

    public APIResponseResult Result { get; }
    public ResponseCode ResponseCode { get; }
    public ErrorData? ErrorData { get; }
    public bool Succeeded => Result == APIResponseResult.Success;
}

public class APIResponse<T> : APIResponse
{
    public APIResponse(APIResponseResult result, ResponseCode responseCode, ErrorData? errorData = null)
        : base(result, responseCode, errorData)
    {
    }

    public APIResponse(APIResponseResult result, HttpStatusCode responseCode, ErrorData? errorData = null)
        : base(result, responseCode, errorData)
    {
    }

    public APIResponse(APIResponseResult result, ResponseCode responseCode, T data)
        : base(result, responseCode)
    {
        Data = data;
    }

    public APIResponse(APIResponseResult result, HttpStatusCode responseCode, T data)
        : this(result, (ResponseCode)responseCode, data)
    {
    }

    public T? Data { get; }
}

/// <summary>The problem body of a failed call.</summary>
public class ErrorData
{
    public string? Type { get; set; }
    public string? Title { get; set; }
    public string? Detail { get; set; }
    public DetailedMessage[]? DetailedMessages { get; set; }
    public Remedy? Remedy { get; set; }
}

public class DetailedMessage
{
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
}

public class Remedy
{
    public string? RemedyCode { get; set; }
    public string? Description { get; set; }
}
