/*
 * Lists user roles with explicit values from SysAdmin 0 to Merchant 4.
 */
namespace EvreTix.Core.Common.Enums
{
    public enum Roles
    {
        SysAdmin = 0,
        Operator = 1,
        Connector = 2,
        User = 3,
        Merchant = 4,
    }
}
