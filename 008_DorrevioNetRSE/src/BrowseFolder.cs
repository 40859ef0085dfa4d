/*
 * Payload holding only a Pattern string on top of the RSEDataObject base.
 */
namespace Dorrevio.Net.RSE
{
	public class BrowseFolder : RSEDataObject
	{
        public string Pattern { get; set; }
	}
}
