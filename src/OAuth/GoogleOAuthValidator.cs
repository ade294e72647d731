/*
 * Validates a Google ID token with the Google.Apis.Auth library and copies its email and given and
 * family names into the response.
 */
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Enums;
using Google.Apis.Auth;
using System;
using System.Threading.Tasks;

namespace EvreTix.Core.Common.OAuth
{
    public class GoogleOAuthValidator : IOAuthValidator
    {
        public ExternalLogin LoginType => ExternalLogin.GOOGLE;

        public async Task<ExternalLoginResponse> ValidateAsync(ExternalLoginRequest req)
        {
            var resp = new ExternalLoginResponse()
            {
                IsValidated = false,
                LoginType = LoginType
            };

            // An invalid or expired token makes this call throw InvalidJwtException, so such
            // tokens raise an error instead of returning IsValidated false.
            var validPayload = await GoogleJsonWebSignature.ValidateAsync(req.Token);

            if (validPayload != null)
            {
                resp.Email = validPayload.Email;
                resp.FirstName = validPayload.GivenName;
                resp.LastName = validPayload.FamilyName;
                resp.IsValidated = true;
            }
            return resp;
        }
    }
}
