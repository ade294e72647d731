/*
 * Declares validation of an external login request for an ExternalLogin provider chosen per call.
 */
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Enums;

namespace EvreTix.Core.Common.OAuth
{
    public interface IOAuthStrategy
    {
        Task<ExternalLoginResponse> ValidateAsync(ExternalLogin type, ExternalLoginRequest req);
    }
}
