/*
 * Finds installed packaged apps by package family name or full name through the Windows
 * PackageManager. It returns the first match's version as a four-part string, or null when none is
 * found.
 */
using System;
using System.Collections.Generic;
using Windows.Management.Deployment;
using Evritra.VantageService.Utilities.Impersonate;

namespace Evritra.VantageService.Utilities.Jsonlogic.Model.VersionUtil
{
    /// <summary>
    /// Apps package model helper.
    /// </summary>
    public class UapAppModel : IUapAppModel
    {
        /// <summary>
        /// To retrieve packages by package id.
        /// Pfn and PackageFullName, PackageFamilyName are valid."
        /// </summary>
        public string GetAppxVersion(string packagePfn)
        {
            var pm = new PackageManager();
            IEnumerable<Windows.ApplicationModel.Package> pl;

            // Administrators and SYSTEM search packages for all users; other callers search only
            // the current user, which the empty user SID selects.
            if (ImpersonateHelper.IsAdministrator() || ImpersonateHelper.IsSystem())
            {
                pl = pm.FindPackages(packagePfn);
            }
            else
            {
                pl = pm.FindPackagesForUser(string.Empty, packagePfn);
            }

            if (pl == null)
            {
                return null;
            }

            foreach (var item in pl)
            {
                var v = item.Id.Version;
                return $"{new Version(v.Major,v.Minor,v.Build,v.Revision)}";
            }

            return null;
        }
    }
}
