/*
 * Runs RMActiveX outside a browser by doing a web page's part. It turns a report file and an
 * XML-described DataSet into the base64 strings the control takes. It asks the control's
 * IObjectSafety for script safety, then calls InitWebReport and one job method. With install or
 * uninstall and a target directory, it instead drives RMActiveXInstaller as a setup program would.
 * Wrong arguments, a refused safety request or an exception from the control print a line and give
 * exit code 1; otherwise 0.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Brivato.Erp.ActiveX;
using RMActiveXLibrary;

namespace RMActiveXHost
{
    /// <summary>
    /// Does a web page's part for RMActiveX and the setup program's part for RMActiveXInstaller.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Option bit from the IObjectSafety contract; it is passed below as both the mask and the
        /// value.
        /// </summary>
        const int INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001;

        /// <summary>
        /// COM and ActiveX objects expect a single-threaded apartment, so Main must run in one.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            string job = args.Length > 0 ? args[0] : "";
            // Exactly two arguments are needed; install with any other count falls through to the
            // usage message.
            if (args.Length == 2 && (job == "install" || job == "uninstall"))
            {
                RMActiveXInstaller installer = new RMActiveXInstaller();
                installer.Context = new InstallContext();
                installer.Context.Parameters["TargetDir"] = args[1];
                // Install is given an empty saved-state dictionary, and Uninstall none.
                if (job == "install")
                    installer.Install(new Hashtable());
                else
                    installer.Uninstall(null);
                return 0;
            }
            if (args.Length != 4 || !new[] { "preview", "print", "printdialog", "design" }.Contains(job))
            {
                Console.WriteLine("usage: RMActiveXHost preview|print|printdialog|design FILENAME REPORTFILE DATAFILE");
                Console.WriteLine("       RMActiveXHost install|uninstall TARGETDIR");
                return 1;
            }

            // 网页和服务器的工作: 报表文件和DataSet转成base64字符串
            DataSet data = new DataSet();
            data.ReadXml(args[3]);
            MemoryStream stream = new MemoryStream();
            // The DataSet goes through BinaryFormatter before base64, the encoding InitWebReport
            // decodes.
            new BinaryFormatter().Serialize(stream, data);
            string reportValue = Convert.ToBase64String(File.ReadAllBytes(args[2]));
            string dataValue = Convert.ToBase64String(stream.ToArray());

            using (RMActiveX control = new RMActiveX())
            {
                IObjectSafety safety = control;
                // IID of IDispatch, the interface scripts call the control through.
                Guid dispatch = new Guid("00020400-0000-0000-C000-000000000046");
                int supported = 0, enabled = 0;
                // Both calls must return S_OK (0); if the query fails, short-circuiting skips the
                // Set call.
                if (safety.GetInterfaceSafetyOptions(ref dispatch, ref supported, ref enabled) != 0
                    || safety.SetInterfaceSafetyOptions(ref dispatch, INTERFACESAFE_FOR_UNTRUSTED_CALLER, INTERFACESAFE_FOR_UNTRUSTED_CALLER) != 0)
                {
                    Console.WriteLine("RMActiveX is not safe for scripting");
                    return 1;
                }
                try
                {
                    control.InitWebReport(args[1], reportValue, dataValue);
                    if (job == "preview")
                        control.PreviewReport();
                    else if (job == "print")
                        control.Print();
                    else if (job == "printdialog")
                        control.PrintDialog();
                    else
                        control.Design();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    return 1;
                }
            }
            return 0;
        }
    }
}
