// Stands in for VssBasicCredential of the Azure DevOps client (Microsoft.VisualStudio.Services.Common),
// which NuGet does not serve here: a user name and personal access token for basic authentication.
namespace Microsoft.VisualStudio.Services.Common
{
    public class VssBasicCredential
    {
        public VssBasicCredential(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }
        public string Password { get; }
    }
}
