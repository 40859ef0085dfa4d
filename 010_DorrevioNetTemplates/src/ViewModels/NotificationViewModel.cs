/*
 * Shared base type, accepted by Generator.Generate for every view model.
 */
namespace Dorrevio.Net.Templates.ViewModels
{
    public abstract class NotificationViewModel
    {
        protected NotificationViewModel()
        {
        }
    }
}
