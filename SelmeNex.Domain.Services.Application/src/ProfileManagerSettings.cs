/*
 * Holds the settings ProfileManager reads when it is constructed: the profiles root path, the
 * directory-name prefix and the export ignore paths. The constructor throws ArgumentException when
 * the root or prefix is null or empty. A null ignore list is replaced by an empty array, so that
 * property is never null.
 */
using System;
using System.Collections.Generic;

namespace SelmeNex.Domain.Services.Application
{
    public class ProfileManagerSettings
    {
        public ProfileManagerSettings(string profilesRootPath, string profileDirNamePrefix, IReadOnlyCollection<string> exportIgnorePaths)
        {
            if (string.IsNullOrEmpty(profilesRootPath))
                throw new ArgumentException("Root path for profiles can't be empty.", nameof(profilesRootPath));
            if (string.IsNullOrEmpty(profileDirNamePrefix))
                throw new ArgumentException("Profile directory name prefix can't be empty.", nameof(profileDirNamePrefix));

            ProfilesRootPath = profilesRootPath;
            ProfileDirNamePrefix = profileDirNamePrefix;
            ExportIgnorePaths = exportIgnorePaths ?? new string[0];
        }

        public string ProfilesRootPath { get; }

        public string ProfileDirNamePrefix { get; }

        public IReadOnlyCollection<string> ExportIgnorePaths { get; }
    }
}
