/*
 * User states; InActive is 0 and Active is 1.
 */
namespace Dorrevio.Net.Models
{
    public enum UserState
    {
        InActive = 0,

        Active = 1
    }
}
