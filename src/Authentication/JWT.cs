/*
 * Builds a signed JWT for a user. The user id becomes the name-identifier claim, added to any
 * extra claims. The token is signed with HMAC-SHA256, using a secret and lifetime read from the
 * "Jwt" configuration section.
 */
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;

namespace EvreTix.Core.Common.Authentication
{
    public class Jwt
    {
        public static string GenerateToken(string userId, Dictionary<string, string> claims = null)
        {
            if (claims == null)
            {
                claims = new Dictionary<string, string>
                {
                    { ClaimTypes.NameIdentifier, userId }
                };
            }
            else
            {
                // Adds to the caller's dictionary, changing it in place; Add throws if that
                // dictionary already has a name-identifier key.
                claims.Add(ClaimTypes.NameIdentifier, userId);
            }

            var options = MethodExtensions.Configuration.GetOptions<JwtOptions>("Jwt");
            var tokenHandler = new JwtSecurityTokenHandler();
            var key = Encoding.ASCII.GetBytes(options.SecretKey);
            // Expiry falls back to 7 days when KeyDuration is unset; for example, KeyDuration 30
            // makes the token valid for 30 days from now in UTC.
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(claims.Select(x => new Claim(x.Key, x.Value))),
                Expires = DateTime.UtcNow.AddDays(options.KeyDuration ?? 7),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature)
            };
            var token = tokenHandler.CreateToken(tokenDescriptor);
            return tokenHandler.WriteToken(token);
        }
    }

    public class JwtOptions
    {
        public string SecretKey { get; set; }
        public int? KeyDuration { get; set; }
    }
}
