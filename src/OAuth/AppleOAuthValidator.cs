/*
 * Handles Apple sign-in by exchanging an authorization code for Apple's token response and reading
 * the email from the returned JWT. The client secret is a JWT signed with the configured Apple
 * private key. The redirect URI is rebuilt from the current HTTP request, so ValidateAsync needs
 * an active request context. LoginType lets OAuthStrategy route APPLE requests here.
 */
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Enums;
using EvreTix.Core.Common.Options;
using EvreTix.Core.Common.Types;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace EvreTix.Core.Common.OAuth
{
    public class AppleOAuthValidator : IOAuthValidator
    {

        private readonly IOptions<OAuthOptions> _option;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public AppleOAuthValidator(
            IOptions<OAuthOptions> option,
            IHttpClientFactory factory,
            IHttpContextAccessor httpContextAccessor)
        {
            this._option = option ?? throw new ArgumentNullException(nameof(option));
            this._httpClientFactory = factory ?? throw new ArgumentNullException(nameof(factory));
            this._httpContextAccessor = httpContextAccessor ?? throw new ArgumentNullException(nameof(httpContextAccessor));
        }
        public ExternalLogin LoginType => ExternalLogin.APPLE;

        /// <summary>
        /// req.Token must be the authorization code from Apple's callback, not an ID token; it is
        /// sent as the "code" form field.
        /// </summary>
        public async Task<ExternalLoginResponse> ValidateAsync(ExternalLoginRequest req)
        {
            var resp = new ExternalLoginResponse()
            {
                IsValidated = false,
                LoginType = LoginType
            };

            AppleValidationResponse validationResponse = null;
            // Fails before any network call if the Apple section of OAuthOptions is absent.
            if (_option.Value == null || _option.Value.Apple == null)
            {
                throw new ArgumentNullException("Option was not initialized");
            }

            var privateKey = _option.Value.Apple.PrivateKey;
            var teamId = _option.Value.Apple.TeamId;
            var clientId = _option.Value.Apple.ClientId;
            var keyId = _option.Value.Apple.KeyId;
            var now = DateTime.Now;

            // PrivateKey must be base64 text of a PKCS#8 EC private key; bad base64 throws
            // FormatException, and the CNG import needs a platform with CNG.
            var key = new ECDsaSecurityKey(new ECDsaCng(CngKey.Import(Convert.FromBase64String(privateKey), CngKeyBlobFormat.Pkcs8PrivateBlob)))
            {
                KeyId = keyId,
            };

            // The signing key's KeyId goes into the JWT header, and issuer/sub carry TeamId and
            // ClientId.
            var creds = new SigningCredentials(key, SecurityAlgorithms.EcdsaSha256);

            var jwtToken = new JwtSecurityToken(
              issuer: teamId,
                claims: new List<Claim>
                {
                    new Claim("iss", teamId),
                    new Claim("iat", EpochTime.GetIntDate(now).ToString(), ClaimValueTypes.Integer64),
                    new Claim("exp", EpochTime.GetIntDate(now.AddMonths(6)).ToString(), ClaimValueTypes.Integer64),
                    new Claim("aud", "https://appleid.apple.com"),
                    new Claim("sub", clientId),
                },
                notBefore: default,
                expires: now.AddMinutes(5),
                signingCredentials: creds);

            // Serialized token becomes the client_secret form value.
            string authToken = new JwtSecurityTokenHandler().WriteToken(jwtToken);
            using (var client = _httpClientFactory.CreateClient())
            {
                var requestContent = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>() {
                    new KeyValuePair<string, string>("client_id", clientId),
                    new KeyValuePair<string, string>("client_secret", authToken),
                    new KeyValuePair<string, string>("grant_type", "authorization_code"),
                    new KeyValuePair<string, string>("redirect_uri", _httpContextAccessor.HttpContext.Request.Scheme + "://" + _httpContextAccessor.HttpContext.Request.Host.ToString() + "/api/v1/oauth/apple-callback"),
                    new KeyValuePair<string, string>("code", req.Token)
                    });
                requestContent.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
                // The HTTP status is not inspected; the body is deserialized whatever the status,
                // and errors surface through Token being null.
                var response = await client.PostAsync("https://appleid.apple.com/auth/token", requestContent);
                validationResponse = JsonConvert.DeserializeObject<AppleValidationResponse>(response.Content.ReadAsStringAsync().Result);
            }

            // A missing Token throws with Apple's Error text instead of returning IsValidated
            // false.
            if (validationResponse.Token == null)
            {
                throw new Exception(validationResponse.Error);
            }
            var decodedToken = new JwtSecurityTokenHandler().ReadJwtToken(validationResponse.Token);

            if (decodedToken != null && decodedToken.Claims.Any())
            {
                var email = decodedToken.Claims.FirstOrDefault(x => x.Type == "email");
                // A token without an auth_time claim makes FirstOrDefault return null, and reading
                // Value then throws.
                var timeEpoch = long.Parse(decodedToken.Claims.FirstOrDefault(x => x.Type == "auth_time").Value);
                var authTime = DateTimeOffset.FromUnixTimeSeconds(timeEpoch).DateTime;
                // A missing email claim still counts as validated, with Email set to an empty
                // string; first and last names are never set here.
                resp.Email = email != null ? email.Value : string.Empty;
                resp.IsValidated = true;
            }

            return resp;

        }
    }
}
