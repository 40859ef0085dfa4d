/*
 * Holds the account number for a cloud auth request; the one constructor sets it, and there is no
 * parameterless constructor.
 */
namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth
{
    /// <summary>
    /// cloud auth request model
    /// </summary>
    public class CloudAuthCredentialsWithAccountNumber
    {
        public string AccountNumber { get; set; }        
        

        public CloudAuthCredentialsWithAccountNumber(string accountNumber)
        {
            this.AccountNumber = accountNumber;
        }

    }
}
