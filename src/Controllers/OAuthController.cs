/*
 * Receives a posted Apple sign-in callback and redirects it to an Android app through an intent
 * URL. The endpoint is hidden from the API explorer.
 */
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Options;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System.Web;

namespace EvreTix.Core.Common.Controllers
{
    [ApiController]
    [ApiVersion("1.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class OAuthController : ControllerBase
    {
        private readonly IOptions<OAuthOptions> _option;

        public OAuthController(IOptions<OAuthOptions> option)
        {
            _option = option ?? throw new ArgumentNullException(nameof(option));
        }

        [HttpPost("apple-callback")]
        public IActionResult AppleCallback(AppleOAuthRequest request)
        {
            var packageId = _option.Value.Apple.AndroidPackageId;
            // Code and token are URL-encoded so they stay valid as query values; the configured
            // package id picks the app the intent opens, under the signinwithapple scheme.
            var url = $"intent://callback?code={HttpUtility.UrlEncode(request.Code)}&id_token={HttpUtility.UrlEncode(request.Token)}#Intent;package={packageId};scheme=signinwithapple;end";
            // Returns a 307 redirect, which keeps the POST method.
            return RedirectPreserveMethod(url);
        }
    }
}
