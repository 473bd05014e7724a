/*
 * Checks that RMActiveXInstaller writes, and later removes, three registry keys. Two are
 * component-category keys under the control's CLSID. The third is the LocalServer32 entry for the
 * RMReport stub's COM class, which must point at RMReport.exe in the target directory. Each test
 * installs first, so the tests hold in any order.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Microsoft.Win32;
using PushRMReport;
using RMActiveXLibrary;
using Xunit;

namespace Brivato.Erp.ActiveX.Tests
{
    public class RMActiveXInstallerTests
    {
        const string Categories = @"CLSID\{8EED3F1C-5277-4327-8F78-6FFD6ABCB741}\Implemented Categories\";
        /// <summary>
        /// The two category GUIDs are the standard safe-for-scripting and safe-for-initializing
        /// component categories.
        /// </summary>
        static readonly string[] Keys =
        {
            Categories + "{7DD95801-9882-11CF-9FA9-00AA006C42C4}",
            Categories + "{7DD95802-9882-11CF-9FA9-00AA006C42C4}",
            @"CLSID\" + typeof(RMComClass).GUID.ToString("B") + @"\LocalServer32"
        };
        static readonly string TargetDir = Path.GetDirectoryName(typeof(RMComClass).Assembly.Location);

        /// <summary>
        /// Under Mono this sends the registry to a fresh temporary folder before any test touches
        /// Registry, so the machine's keys stay untouched and each run starts empty.
        /// </summary>
        static RMActiveXInstallerTests()
        {
            string registry = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        static RMActiveXInstaller Installer()
        {
            RMActiveXInstaller installer = new RMActiveXInstaller();
            installer.Context = new InstallContext();
            installer.Context.Parameters["TargetDir"] = TargetDir;
            return installer;
        }

        [Fact]
        public void InstallMarksControlSafeAndRegistersRMReport()
        {
            Installer().Install(new Hashtable());
            Assert.NotNull(Registry.ClassesRoot.OpenSubKey(Keys[0]));
            Assert.NotNull(Registry.ClassesRoot.OpenSubKey(Keys[1]));
            string server = (string)Registry.ClassesRoot.OpenSubKey(Keys[2]).GetValue("");
            // Backslashes are mapped to the platform separator so the path compares equal on any
            // OS.
            Assert.Equal(Path.Combine(TargetDir, "RMReport.exe"), server.Replace('\\', Path.DirectorySeparatorChar));
        }

        [Fact]
        public void UninstallRemovesTheKeys()
        {
            Installer().Install(new Hashtable());
            Installer().Uninstall(null);
            foreach (string key in Keys)
                Assert.Null(Registry.ClassesRoot.OpenSubKey(key));
        }
    }
}
