/*
 * Restore-side item types, named as in BackupsAndRestores so conversion by name works.
 */
namespace Dorrevio.Net.Models.Restores
{
    public enum FileItemType
    {
        File = 0,
        Folder = 1,
        Database=2,
    }
}
