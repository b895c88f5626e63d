/*
 * Checks that LicenseValidator refuses a key that does not belong to the given user name.
 */
using SolbeTia.Licensing;

namespace SolbeTia.Tests;

public class LicensingTests
{
    [Fact]
    public void ValidateLicenseKey_RefusesAKeyThatIsNotTheUsers()
    {
        Assert.False(LicenseValidator.ValidateLicenseKey("alice", "00000-00000-00000-00000-00000"));
        Assert.False(LicenseValidator.ValidateLicenseKey("", ""));
    }
}
