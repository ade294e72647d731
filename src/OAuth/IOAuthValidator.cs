/*
 * Declares a validator bound to one provider: LoginType reports the ExternalLogin kind it
 * validates requests for.
 */
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Enums;

namespace EvreTix.Core.Common.OAuth
{
    public interface IOAuthValidator
    {
        ExternalLogin LoginType { get; }
        Task<ExternalLoginResponse> ValidateAsync(ExternalLoginRequest req);
    }
}
