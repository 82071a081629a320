/*
 * Holds the fields of an update manifest and of an IP restriction result, and defines an exception
 * that carries such a restriction. The exception takes its message from the restriction's Error
 * text when that text is non-empty, and otherwise uses a fixed fallback.
 */
using System;
using System.Collections.Generic;

namespace RenleRen
{
    public class UpdateManifestInfo
    {
        public int SchemaVersion = 1;
        public string LatestVersion = "3.0.0";
        public string MinSupportedVersion = "3.0.0";
        public string ReleaseDate = "";
        public string UpdateType = "none";
        public string Title = "";
        public List<string> ReleaseNotes = new List<string>();
        public string PackageUrl = "";
        public string PackageSha256 = "";
        public long PackageSizeBytes;
        public string ModulesPackageUrl = "";
        public string ModulesPackageSha256 = "";
        public long ModulesPackageSizeBytes;
        public string ModulesPackageKey = "";
        public bool KillSwitchActive = false;
        public string KillSwitchTarget = "none";
        public List<string> KillSwitchTargetHids = new List<string>();
        /// <summary>
        /// The initializer can refer to DefaultKillMessage even though it is declared further down,
        /// because a const is fixed at compile time and so does not depend on field order.
        /// </summary>
        public string KillSwitchMessage = DefaultKillMessage;
        public long KillSwitchIssuedAt = 0;
        /// <summary>
        /// The KillSwitchMessage default.
        /// </summary>
        public const string DefaultKillMessage = "This version is no longer available, Please Download a new version from website or contact to support team.";
    }

    public class IpRestrictionInfo
    {
        public bool Restricted = false;
        public string Status = "";
        public string IpAddress = "";
        public string Reason = "";
        public string SuspendedUntil = "";
        public string Error = "";
    }

    public class IpRestrictedException : Exception
    {
        public IpRestrictionInfo Restriction;
        /// <summary>
        /// A null info gives the message "IP access restricted" and leaves Restriction null. An
        /// info whose Error is empty also gets that fallback message.
        /// </summary>
        public IpRestrictedException(IpRestrictionInfo info)
            : base(info != null && !string.IsNullOrEmpty(info.Error) ? info.Error : "IP access restricted")
        {
            Restriction = info;
        }
    }
}
