namespace EvreTix.Core.Common.Entities;

public class ExternalLoginRequest
{
    public string? Token { get; set; }
}

/// <summary>
/// Maps the posted "id_token" field onto Token when read with Newtonsoft.Json.
/// </summary>
public class AppleOAuthRequest
{
    public string Code { get; set; }
    [Newtonsoft.Json.JsonProperty("id_token")]
    public string Token { get; set; }
}
