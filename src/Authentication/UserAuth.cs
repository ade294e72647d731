/*
 * Authorization attribute that admits only callers in the User role.
 */
using Microsoft.AspNetCore.Authorization;

namespace EvreTix.Core.Common.Authentication
{
    public class UserAuth : AuthorizeAttribute
    {
        public UserAuth() : base()
        {
            Roles = "User";
        }
    }
}
