/*
 * Plain pair of a SecurityRoleToken and a ServiceToken, both settable strings.
 */
namespace RENBETIX.Extensions.Authentication.Abstracts.Models
{
    public class SecurityroleModel
    {
        public string SecurityRoleToken { get; set; }
        public string ServiceToken { get; set; }
    }
}
