using System;
using System.IO;

namespace PrepareADUsers.Tests
{
    /// <summary>
    /// Points LocalApplicationData (Mono reads XDG_DATA_HOME) at a temporary folder before any
    /// test reaches AppSettings or UpdaterClient, so no test touches the real profile.
    /// </summary>
    internal static class TestProfile
    {
        public static readonly string Folder =
            Path.Combine(Path.GetTempPath(), "PrepareADUsers.Tests." + Guid.NewGuid().ToString("N"));

        static TestProfile()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        }

        public static void Ensure() { }
    }
}
