/*
 * Constants naming the product, its version, its executable and embedded payload resource, plus
 * that payload's expected SHA-256 digest.
 */
using System.Security.Cryptography;

namespace RenleRen
{
    public static class BuildMeta
    {
        public const string FullVersion = "4.0.8";
        public const string BrandName = "RenleRen Pro V4";
        public const string SingleExeName = "RenleRen Pro V4.exe";
        public const string PayloadResourceName = "RenleRenPayload.zip";
        /// <summary>
        /// Sixty-four lowercase hex characters, the length of a 32-byte SHA-256 digest.
        /// </summary>
        public const string PayloadSha256 = "d1a6da7be6346ab91ca3d78c286564db9fb474120e83602373e2ccba65df8c3f";
    }
}
