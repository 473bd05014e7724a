/*
 * Registers and unregisters a COM executable during a setup run. Install first lets the base
 * installer run, makes sure two category subkeys exist under a fixed class ID in
 * HKEY_CLASSES_ROOT, then runs RMReport.exe from the TargetDir parameter with /regserver.
 * Uninstall deletes those subkeys, runs the same executable with /unregserver, and calls the base
 * installer last.
 */
using System.Collections;
using System.Collections.Generic;

using System.Configuration.Install;
using System.ComponentModel;

using System.Diagnostics;
using Microsoft.Win32;

namespace RMActiveXLibrary
{
    /// <summary>
    /// RunInstaller(true) lets installer tools such as InstallUtil or a setup project custom action
    /// find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class RMActiveXInstaller : Installer
    {
        private IContainer components = null;

        /// <summary>
        /// 类安装程序（用来自动的将ActiveX注册成COM组件）
        /// </summary>
        public RMActiveXInstaller()
        {
            InitializeComponent();
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            // TargetDir must be passed in as a custom action parameter; if it is missing, path is
            // null, string.Format treats it as empty, and the command becomes "\RMReport.exe".
            string path = Context.Parameters["TargetDir"];
            //HKEY_CLASSES_ROOT\CLSID\{8EED3F1C-5277-4327-8F78-6FFD6ABCB741}
            RegistryKey[] aKey = new RegistryKey[6];
            // The keys are opened read-only, only to test whether they already exist.
            aKey[0] = Registry.ClassesRoot.OpenSubKey(@"CLSID\{8EED3F1C-5277-4327-8F78-6FFD6ABCB741}\Implemented Categories\{7DD95801-9882-11CF-9FA9-00AA006C42C4}");
            aKey[1] = Registry.ClassesRoot.OpenSubKey(@"CLSID\{8EED3F1C-5277-4327-8F78-6FFD6ABCB741}\Implemented Categories\{7DD95802-9882-11CF-9FA9-00AA006C42C4}");
            // CreateSubKey also creates any missing parent keys along the path, such as
            // Implemented Categories.
            if (aKey[0] == null) Registry.ClassesRoot.CreateSubKey(@"CLSID\{8EED3F1C-5277-4327-8F78-6FFD6ABCB741}\Implemented Categories\{7DD95801-9882-11CF-9FA9-00AA006C42C4}");
            if (aKey[1] == null) Registry.ClassesRoot.CreateSubKey(@"CLSID\{8EED3F1C-5277-4327-8F78-6FFD6ABCB741}\Implemented Categories\{7DD95802-9882-11CF-9FA9-00AA006C42C4}");

            DosCommand(string.Format(@"{0}\RMReport.exe", path), " /regserver");//注册COM程序 一定要添加/regserver参数
        }

        /// <summary>
        /// 执行DOS命令
        /// </summary>

        public static void DosCommand(string fileName, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName);
            info.Arguments = args;
            info.CreateNoWindow = true;//不显示dos命令行窗口
            info.UseShellExecute = false;
            // WaitForExit blocks, so Install or Uninstall returns only after the executable
            // finishes; its exit code is not checked.
            Process process = Process.Start(info);
            process.WaitForExit();

            process.Close();
        }

        public override void Uninstall(IDictionary savedState)
        {
            string path = Context.Parameters["TargetDir"];
            RegistryKey[] aKey = new RegistryKey[6];
            aKey[0] = Registry.ClassesRoot.OpenSubKey(@"CLSID\{8EED3F1C-5277-4327-8F78-6FFD6ABCB741}\Implemented Categories\{7DD95801-9882-11CF-9FA9-00AA006C42C4}");
            aKey[1] = Registry.ClassesRoot.OpenSubKey(@"CLSID\{8EED3F1C-5277-4327-8F78-6FFD6ABCB741}\Implemented Categories\{7DD95802-9882-11CF-9FA9-00AA006C42C4}");
            // DeleteSubKey removes only the leaf category key and throws if that key has subkeys
            // of its own.
            if (aKey[0] != null) Registry.ClassesRoot.DeleteSubKey(@"CLSID\{8EED3F1C-5277-4327-8F78-6FFD6ABCB741}\Implemented Categories\{7DD95801-9882-11CF-9FA9-00AA006C42C4}");
            if (aKey[1] != null) Registry.ClassesRoot.DeleteSubKey(@"CLSID\{8EED3F1C-5277-4327-8F78-6FFD6ABCB741}\Implemented Categories\{7DD95802-9882-11CF-9FA9-00AA006C42C4}");

            DosCommand(string.Format(@"{0}\RMReport.exe", path), " /unregserver");

            base.Uninstall(savedState);
        }

        protected override void Dispose(bool disposing)
        {
            // components is set in InitializeComponent, which the constructor calls.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
