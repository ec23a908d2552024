using System.Reflection;

namespace CalreDex
{
    /// <summary>
    /// The version and commit the build recorded from git (AssemblyMetadata "GitVersion" and
    /// "GitCommit", set by the RecordGitVersion target of CalreDex.csproj), for the About button.
    /// </summary>
    internal static class GitVersion
    {
        internal static bool ShowGitVersionInfo
        {
            get { return true; }
        }

        /// <summary>
        /// Output of git describe --always --dirty, or "unknown".
        /// </summary>
        internal static string Version
        {
            get { return GetMetadata("GitVersion"); }
        }

        /// <summary>
        /// Short hash of the commit, or "unknown".
        /// </summary>
        internal static string Commit
        {
            get { return GetMetadata("GitCommit"); }
        }

        private static string GetMetadata(string key)
        {
            foreach (AssemblyMetadataAttribute attr in typeof(GitVersion).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
            {
                if (attr.Key == key)
                    return attr.Value;
            }
            return "unknown";
        }
    }
}
