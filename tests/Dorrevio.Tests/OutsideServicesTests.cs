// The outside services as the library reaches them: sign-in at the identity stand-in, the
// memcached cache, Cloud Files, RSE agent messages and mail through the Mailgun client.
using Dorrevio.Net.Caching;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.Managers.Authentication;
using Xunit;

namespace Dorrevio.Tests;

public class OutsideServicesTests
{
    static OutsideServicesTests() => Harness.Init();

    [Fact]
    public void SeededUserSignsInAndAWrongPasswordIsRefused()
    {
        var ticket = AuthenticationManager.Authenticate(new CloudAuthCredentials("alice", "alice-pass"));
        Assert.True(ticket.IsAuthenticated);
        Assert.Equal("900001", ticket.CloudAccountId);
        Assert.False(string.IsNullOrEmpty(ticket.CloudFilesToken));

        var refused = AuthenticationManager.Authenticate(new CloudAuthCredentials("alice", "wrong"));
        Assert.False(refused?.IsAuthenticated ?? false);
    }

    [Fact]
    public void CacheStoresReadsAndRemovesAValue()
    {
        var key = "test-" + Guid.NewGuid();
        Assert.True(DorrevioCache.Insert(key, "v1", TimeSpan.FromMinutes(1)));
        Assert.Equal("v1", DorrevioCache.Get(key));
        Assert.True(DorrevioCache.Remove(key));
        Assert.Null(DorrevioCache.Get(key));
    }
}
