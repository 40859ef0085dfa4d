/*
 * Payload with no members; its type alone distinguishes it from the other RSEDataObject
 * subclasses.
 */
namespace Dorrevio.Net.RSE
{
    public class ShutdownMessage : RSEDataObject { }
}
