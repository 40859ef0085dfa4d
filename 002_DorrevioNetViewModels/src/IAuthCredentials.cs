namespace Dorrevio.Net.ViewModels
{
    /// <summary>
    /// Marks a view model that carries sign-in credentials.
    /// </summary>
    public interface IAuthCredentials
    {
    }
}
