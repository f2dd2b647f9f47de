using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Tests
{
    /// <summary>
    /// The trial values and the DataProtection key are kept per user of the machine, under
    /// LocalApplicationData. Before any test runs, that folder is pointed at a temporary one of
    /// this test run, so the tests neither see nor change the trial of the account that runs them.
    /// </summary>
    internal static class TestUserData
    {
        [ModuleInitializer]
        internal static void UseOwnLocalApplicationData()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "userdata_" + Guid.NewGuid().ToString("N"))).FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            if (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) != folder)
                throw new PlatformNotSupportedException("LocalApplicationData cannot be moved for the tests on this system.");
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, true);
        }
    }
}
