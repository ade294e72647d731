/*
 * Request and result shapes for external sign-in: an incoming token, Apple's authorization code
 * and id token, and the validated identity returned with its login type.
 */
using EvreTix.Core.Common.Enums;

namespace EvreTix.Core.Common.Entities;

public class ExternalLoginRequest
{
    public string? Token { get; set; }
}

public class AppleOAuthRequest
{
    public string Code { get; set; }
    /// <summary>
    /// Maps the JSON field id_token to Token for Newtonsoft.Json.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("id_token")]
    public string Token { get; set; }
}

public class ExternalLoginResponse
{
    public bool IsValidated { get; set; }
    public ExternalLogin LoginType { get; set; }
    public string? Email { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
}

public class AppleValidationResponse
{
    [Newtonsoft.Json.JsonProperty("id_token")]
    public string Token { get; set; }
    public string Error { get; set; }
}
