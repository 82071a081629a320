/*
 * Prints the build identity, the values a newly constructed update manifest starts with, and the
 * message of an IpRestrictedException created from a restricted record and from null.
 */
using System;

namespace RenleRen
{
    /// <summary>Shows a caller using the build identity and the update manifest types.</summary>
    internal static class Example
    {
        private static void Main()
        {
            Console.WriteLine(BuildMeta.BrandName + " " + BuildMeta.FullVersion + " (" + BuildMeta.SingleExeName + ")");

            // No properties are set here, so the next three lines show whatever the manifest holds
            // right after construction.
            var manifest = new UpdateManifestInfo();
            Console.WriteLine("Update type: " + manifest.UpdateType);
            Console.WriteLine("Kill switch on: " + manifest.KillSwitchActive);
            Console.WriteLine("Kill message: " + manifest.KillSwitchMessage);

            var suspended = new IpRestrictionInfo { Restricted = true, Error = "IP suspended until 2027-01-01" };
            // The null entry passes no restriction record to the exception, beside a record marked
            // restricted.
            foreach (IpRestrictionInfo info in new[] { suspended, null })
            {
                try
                {
                    throw new IpRestrictedException(info);
                }
                catch (IpRestrictedException ex)
                {
                    Console.WriteLine("Caught: " + ex.Message);
                }
            }
        }
    }
}
