/*
 * Payload holding a single Mode string, carried in RSEData.Data.
 */
namespace Dorrevio.Net.RSE
{
	public class ActivateAccount : RSEDataObject
	{
        public string Mode { get; set; }
	}
}
