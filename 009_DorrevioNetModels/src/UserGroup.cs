/*
 * User groups 1 to 5; Customer, ManagedCustomer and ServiceAccount alias groups 4, 1 and 3.
 */
namespace Dorrevio.Net.Models
{
    public enum UserGroup
    {
        ManagedCloudUser = 1,

        SystemAdministrator = 2,

        WinServices = 3,

        NonManagedCloudUser = 4,
        Customer = NonManagedCloudUser,
        ManagedCustomer = ManagedCloudUser,
        ServiceAccount = WinServices,
        Trial = 5,
    }
}
