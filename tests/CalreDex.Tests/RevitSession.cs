using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitHost;

namespace CalreDex.Tests
{
    /// <summary>
    /// One run of the host example with the add-in loaded by its manifest, as Revit loads it, in a
    /// scratch folder that also holds the user's settings and copies of the sample files.
    /// </summary>
    internal sealed class RevitSession : IDisposable
    {
        internal static readonly string OutDir = Path.GetDirectoryName(typeof(RevitSession).Assembly.Location);

        internal readonly Host Host;
        internal readonly string WorkDir;
        internal readonly Result StartResult;

        internal RevitSession(string version = "2022", params string[] otherAddIns)
        {
            Dialogs.Reset();
            WorkDir = Path.Combine(Path.GetTempPath(), "calredex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(WorkDir);
            // the add-in keeps the user's family choices under the application data folder
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(WorkDir, "config"));
            Host = new Host(version);
            StartResult = Host.Load(Path.Combine(OutDir, "CalreDex.addin"));
            foreach (string manifest in otherAddIns)
            {
                Host.Load(Path.Combine(OutDir, manifest));
            }
        }

        internal Document Document => Host.ActiveDocument;

        /// <summary>Copies a sample file (and the family files) into the scratch folder and opens it.</summary>
        internal Document Open(string sampleName = "Sample.rvt")
        {
            string samples = Path.Combine(OutDir, "Samples");
            foreach (string file in Directory.GetFiles(samples, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(WorkDir, file.Substring(samples.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            return Host.Open(Path.Combine(WorkDir, sampleName));
        }

        internal string PathOf(string name) => Path.Combine(WorkDir, name);

        public void Dispose()
        {
            try
            {
                Host.Quit();
            }
            finally
            {
                Dialogs.Reset();
                Directory.Delete(WorkDir, true);
            }
        }
    }
}
