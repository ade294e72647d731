/*
 * Authorization attribute that admits only callers in the Admin role.
 */
using Microsoft.AspNetCore.Authorization;

namespace EvreTix.Core.Common.Authentication
{
    public class AdminAuth : AuthorizeAttribute
    {
        public AdminAuth() : base()
        {
            Roles = "Admin";
        }
    }
}
