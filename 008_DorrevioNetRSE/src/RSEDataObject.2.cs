namespace Dorrevio.Net.RSE
{
    /// <summary>
    /// Base content object. RSEData.Data holds an RSEDataObject.
    /// </summary>
    public abstract class RSEDataObject
    {
        /// <summary>
        /// Abstract with no members, so any message content type can sit in RSEData.Data.
        /// </summary>
        protected RSEDataObject()
        {
        }
    }
}
