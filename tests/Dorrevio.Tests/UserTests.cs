// Users and their rights: sign-in tickets, per-entity access granted and revoked, user records.
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.DataAccess.Users;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.CloudReporting;
using Dorrevio.Net.Managers.Settings;
using Dorrevio.Net.Managers.Users;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Models.Security.Authentication;
using Xunit;

namespace Dorrevio.Tests;

public class UserTests
{
    /// <summary>
    /// The static constructor runs Harness.Init once, before the first test in this class uses it,
    /// so every test below shares whatever that setup prepares.
    /// </summary>
    static UserTests() => Harness.Init();

    [Fact]
    public void SignedInUserIsGrantedAndRevokedAccessToAnotherAccountsAgent()
    {
        // Bob's sign-in must come first: the authorization manager below is given no user or
        // ticket, so the grant and checks follow from this call.
        var ticket = AuthenticationManager.Authenticate(new CloudAuthCredentials("bob", "bob-pass"));
        Assert.Equal("900002", ticket.CloudAccountId);
        Assert.Equal(10002, ticket.UserDomainID);

        var rights = new AuthorizationManager(new AuthorizationDataAccess());
        // The check goes false, granted, revoked, false, so agent 1 ends without a grant. Any
        // other test that sees agent 1 finds the same starting state.
        Assert.False(rights.HasEntityAccess(ENTITY.MachineAgent, 1, ENTITY_ACCESS_TYPE.READ_WRITE));
        rights.GrantEntityAccess(ENTITY.MachineAgent, 1);
        Assert.True(rights.HasEntityAccess(ENTITY.MachineAgent, 1, ENTITY_ACCESS_TYPE.READ_WRITE));
        rights.RevokeEntityAccess(ENTITY.MachineAgent, 1);
        Assert.False(rights.HasEntityAccess(ENTITY.MachineAgent, 1, ENTITY_ACCESS_TYPE.READ_WRITE));
    }

    [Fact]
    public void DeleteEventDeactivatesAUserWhoseAccountIsOpen()
    {
        var users = new UserManager(new UserDataAccess());
        Assert.Equal("bob", users.GetUser(10002).UserName);
        try
        {
            // A "DELETE" user event, sent with an admin token, is what deactivates bob here. The
            // account itself is left open.
            users.UpdateUser("bob", "DELETE", PrivateCloudAuth_v2_0.GetAdminAuthToken(false));
            Assert.False(users.GetUser(10002).IsActive);
        }
        finally
        {
            // The finally block sets the active flag back straight through the data layer, even
            // when the assert above fails. Later tests, such as the one expecting bob active at
            // the start, depend on this.
            new UserDataAccess().UpdateActive(10002, true);
        }
        // This confirms the reset worked, so the next test starts from an active bob.
        Assert.True(users.GetUser(10002).IsActive);
    }

    [Fact]
    public void ClosedAccountsCachedUserIsReadBackInactive()
    {
        var users = new UserManager(new UserDataAccess());
        // This is a precondition: bob must be active on entry, which depends on the other tests
        // undoing their deactivations.
        Assert.True(users.GetUser(10002).IsActive);
        try
        {
            users.DeactivateCloudAccount(900002, false);
            Assert.False(users.GetUser(10002).IsActive);
        }
        finally
        {
            users.DeactivateCloudAccount(900002, true);
        }
        Assert.True(users.GetUser(10002).IsActive);
    }

    [Fact]
    public void UpdatedUserIsReadBackWithItsNewDatacenter()
    {
        var users = new UserDataAccess();
        var bob = users.GetUser(10002);
        string datacenter = bob.DefaultDatacenter;
        try
        {
            // The new value always differs from the old one: "LON" becomes "DFW", and "DFW", null
            // or anything else becomes "LON". So the read-back below proves the write happened.
            bob.DefaultDatacenter = datacenter == "LON" ? "DFW" : "LON";
            Assert.True(users.UpdateUser(bob));
            Assert.Equal(bob.DefaultDatacenter, users.GetUser(10002).DefaultDatacenter);
        }
        finally
        {
            // The same object is reset and saved again to put the original datacenter back. The
            // result of that save is not checked.
            bob.DefaultDatacenter = datacenter;
            users.UpdateUser(bob);
        }
    }

    [Fact]
    public void DailySubscriberGetsTheCloudReportForTheAccountsAgents()
    {
        AuthenticationManager.Authenticate(new CloudAuthCredentials("bob", "bob-pass"));
        var settings = new SettingsManager();
        try
        {
            // A distinct daily address lets the assertions below pick out this subscription's mail
            // among the other accounts' mail.
            settings.SetEmailReportingPreference(new CloudReportingPreference { IsSubscribedDaily = true, EmailAddress = "bob-daily@example.test" });
            Assert.True(settings.GetEmailReportingPreference().IsSubscribedDaily);

            // The cloud-report service mails the subscribers of every account.
            new AuthenticationManager().Authenticate(new AppUserCredentials { Username = "qbilling", Password = "qbilling-pass" });
            var reporting = new CloudReportingManager();
            // The subscribers are keyed by account id string, with each value holding that
            // account's addresses. "900002" is bob's account from the sign-in above.
            var subscribers = reporting.GetDailyEmailSubscribers();
            Assert.Contains("bob-daily@example.test", subscribers["900002"]);
            foreach (var (account, emails) in subscribers)
                reporting.QueueUpEmails(account, emails, CloudReportingManager.EmailType.Daily);

            // Every returned address must have at least one captured mail, not just bob's.
            Assert.All(subscribers.Values.SelectMany(e => e), e => Assert.NotEmpty(Harness.MailsTo(e)));
            // Last() takes the newest mail, so earlier mail captured for the same address does not
            // affect the content checks.
            var mail = Harness.MailsTo("bob-daily@example.test").Last();
            Assert.Contains("Cloud Backup Daily Report", (string)mail["subject"]);
            Assert.Contains("<h2>Backup report</h2>", (string)mail["html"]);
            Assert.Contains("bob-app-dfw", (string)mail["html"]);
        }
        finally
        {
            AuthenticationManager.Authenticate(new CloudAuthCredentials("bob", "bob-pass"));
            // This leaves bob on the weekly subscription at his other address instead of the daily
            // one set above.
            settings.SetEmailReportingPreference(new CloudReportingPreference { IsSubscribedWeekly = true, EmailAddress = "bob@example.test" });
        }
    }

    [Fact]
    public void TicketsComeFromATokenAByNameReauthenticationAndAnImpersonation()
    {
        var first = AuthenticationManager.Authenticate(new CloudAuthCredentials("alice", "alice-pass"));
        Assert.Equal("900001", AuthenticationManager.AuthenticateToken(first.AuthToken).CloudAccountId);
        // An unknown token gives null rather than an exception.
        Assert.Null(AuthenticationManager.AuthenticateToken("no-such-token"));
        Assert.Equal("alice", AuthenticationManager.ReAuthenticate("alice").Username);

        // Impersonation needs no password. It returns bob's ticket with his account id and user
        // domain id.
        var impersonated = new AuthenticationManager().AuthenticateAs("bob");
        Assert.Equal("bob", impersonated.Username);
        Assert.Equal("900002", impersonated.CloudAccountId);
        Assert.Equal(10002, impersonated.UserDomainID);
        // The feature check takes no user, so it applies to the impersonated session just created.
        Assert.True(new AuthorizationManager(new AuthorizationDataAccess()).HasFeatureAccess(FEATURE.StartBackup));
        // An unknown user name throws BadUser instead of returning a ticket.
        Assert.Throws<BadUser>(() => new AuthenticationManager().AuthenticateAs("nobody"));
    }
}
