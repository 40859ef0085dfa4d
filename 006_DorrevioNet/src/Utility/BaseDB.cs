/*
 * Declares an empty base class with no members or behavior.
 */
namespace Dorrevio.Net.Utility
{
    public class BaseDB
    {
    }
}
