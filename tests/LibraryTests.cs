/*
 * Checks small library behaviours: the message and Restriction of IpRestrictedException, the
 * defaults of a new UpdateManifestInfo, and that BuildMeta.PayloadSha256 has the form of a SHA-256
 * hex digest.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace RenleRen
{
    public class LibraryTests
    {
        [Fact]
        public void IpRestrictedExceptionTakesItsMessageFromTheInfo()
        {
            var info = new IpRestrictionInfo { Restricted = true, Error = "IP suspended" };
            var ex = new IpRestrictedException(info);
            Assert.Equal("IP suspended", ex.Message);
            Assert.Same(info, ex.Restriction);

            // A null info, or one with no Error set, falls back to the fixed message, and the null
            // case also leaves Restriction null.
            Assert.Equal("IP access restricted", new IpRestrictedException(null).Message);
            Assert.Null(new IpRestrictedException(null).Restriction);
            Assert.Equal("IP access restricted", new IpRestrictedException(new IpRestrictionInfo()).Message);
        }

        [Fact]
        public void NewManifestHasTheKillSwitchOffWithTheDefaultMessage()
        {
            var manifest = new UpdateManifestInfo();
            Assert.False(manifest.KillSwitchActive);
            Assert.Equal(UpdateManifestInfo.DefaultKillMessage, manifest.KillSwitchMessage);
        }

        [Fact]
        public void PayloadSha256IsAHexDigest()
        {
            // 64 hex characters are 32 bytes written out as hex, and either letter case is
            // accepted.
            Assert.Matches(new Regex("^[0-9a-fA-F]{64}$"), BuildMeta.PayloadSha256);
        }
    }
}
