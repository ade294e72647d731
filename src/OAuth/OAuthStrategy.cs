/*
 * Dispatches an external login to the injected validator whose LoginType matches the requested
 * type.
 */
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EvreTix.Core.Common.OAuth
{
    public class OAuthStrategy : IOAuthStrategy
    {
        private readonly IEnumerable<IOAuthValidator> _validators;

        public OAuthStrategy(IEnumerable<IOAuthValidator>validators)
        {
            _validators = validators ?? throw new ArgumentNullException(nameof(validators));
        }
        public async Task<ExternalLoginResponse> ValidateAsync(ExternalLogin type, ExternalLoginRequest req)
        {
            // NONE is rejected explicitly.
            if(type == ExternalLogin.NONE)
            {
                throw new Exception("Invalid Login Type");
            }
          // If two validators share a type, the first registered wins; if none matches,
          // FirstOrDefault returns null and the call throws NullReferenceException.
          return await  _validators.FirstOrDefault(x => x.LoginType == type).ValidateAsync(req);
        }
    }
}
