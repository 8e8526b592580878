/*
 * Checks how AuthErrorMapper turns a gateway problem into the message and field shown on the
 * sign-in and registration pages: a known error code is mapped to launcher text, other codes fall
 * back to the problem's own wording, and raw payload text never reaches the page.
 */
using RenneNo.Models;
using RenneNo.Services;

namespace RenneNo.Tests;

public class AuthErrorMapperTests
{
    [Fact]
    public void KnownCodeWinsOverServerTextAndKeepsField()
    {
        var problem = new ApiProblem
        {
            Detail = "server text",
            DetailedMessages = [new ApiDetailedMessage { FieldName = "email", ErrorCode = new ApiErrorCode { Code = "PLREG_0005" } }]
        };

        // PLREG_0005 is mapped to the launcher's own text even though the problem carries a
        // Detail, and the field name is passed through.
        var info = AuthErrorMapper.GetRegistrationError(problem);

        Assert.Equal("PLREG_0005", info.Code);
        Assert.Equal("email", info.FieldName);
        Assert.Equal("Email address is already in use.", info.Message);
    }

    [Fact]
    public void UnknownCodeFallsBackToMessageThenDefaultText()
    {
        var withMessage = new ApiProblem { DetailedMessages = [new ApiDetailedMessage { ErrorMessage = "Try later", ErrorCode = new ApiErrorCode { Code = "X_1" } }] };
        var withDefault = new ApiProblem { DetailedMessages = [new ApiDetailedMessage { ErrorCode = new ApiErrorCode { Code = "X_1", DefaultText = "Default" } }] };

        // With an unknown code, the detailed message's ErrorMessage is used first, then the code's
        // DefaultText.
        Assert.Equal("Try later", AuthErrorMapper.GetLoginError(withMessage).Message);
        Assert.Equal("Default", AuthErrorMapper.GetLoginError(withDefault).Message);
    }

    [Fact]
    public void RawPayloadTextIsNotShown()
    {
        var problem = new ApiProblem { Detail = "{\"raw\":1}", Title = "<html>", Remedy = new ApiRemedy { Description = "Contact support." } };

        // A Detail that looks like JSON and a Title that looks like HTML are skipped for the
        // Remedy description; with no usable text at all the fixed "Service down." is shown.
        Assert.Equal("Contact support.", AuthErrorMapper.GetLoginError(problem).Message);
        Assert.Equal("Service down.", AuthErrorMapper.GetLoginError(new ApiProblem { Detail = "https://x" }).Message);
    }
}
