/*
 * Restore-side copy of the backup FileEnum; names must match for by-name conversion.
 */
namespace Dorrevio.Net.Models.Restores
{
    public enum FileEnum
    {
        Include = 1,
        Exclude = 2,
        FILE = Include,
        FOLDER = Exclude,
    }
}
