/*
 * Entity kind, id and access type for one object.
 */
namespace Dorrevio.Net.Models.Security
{
    public class DirectObjectAccess
    {
        public ENTITY entity { get; set; }

        public int id { get; set; }

        public ENTITY_ACCESS_TYPE entityAccess { get; set; }

        public DirectObjectAccess(ENTITY entity_type, int entity_id, int entity_access)
        {
            // Enum.Parse on the number's string maps 2 to READ; a number with no member, such as
            // 7, still parses, to an unnamed value.
            entityAccess = (ENTITY_ACCESS_TYPE)System.Enum.Parse(typeof(ENTITY_ACCESS_TYPE), entity_access.ToString());
            entity = entity_type;
            id = entity_id;
        }
    }
}
