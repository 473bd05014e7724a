// Stand-in for Report Machine's COM server RMReport.exe and its type library PushRMReport.
// It is no report engine: no window and no rendering. It keeps what it is handed, and
// PreviewReport, PrintReport and DesignReport write a plain listing of it to standard output.
// Run as RMReport.exe /regserver or /unregserver it registers its COM class as a COM server does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PushRMReport
{
    public interface IRMCom
    {
        void InitReport(int reportType);
        void SetFileName(string fileName);
        void LoadFromStream(byte[] reportStream);
        void ClearData();
        void LoadData(string tableName, ADODB.Recordset recordset);
        void PreviewReport();
        void PrintReport();
        void DesignReport();
    }

    [Guid("EE45DAC2-BAE3-456B-96FD-699264CDD979")]
    public class RMComClass : IRMCom
    {
        private string fileName;
        private byte[] reportStream;
        private readonly List<KeyValuePair<string, ADODB.Recordset>> tables = new List<KeyValuePair<string, ADODB.Recordset>>();

        public void InitReport(int reportType)
        {
            fileName = null;
            reportStream = null;
            tables.Clear();
        }

        public void SetFileName(string fileName)
        {
            this.fileName = fileName;
        }

        public void LoadFromStream(byte[] reportStream)
        {
            this.reportStream = reportStream;
        }

        public void ClearData()
        {
            tables.Clear();
        }

        public void LoadData(string tableName, ADODB.Recordset recordset)
        {
            tables.Add(new KeyValuePair<string, ADODB.Recordset>(tableName, recordset));
        }

        public void PreviewReport()
        {
            List("Preview");
        }

        public void PrintReport()
        {
            List("Print");
        }

        public void DesignReport()
        {
            List("Design");
        }

        private void List(string mode)
        {
            Console.WriteLine("{0} {1} {2} bytes", mode, fileName, reportStream == null ? 0 : reportStream.Length);
            foreach (KeyValuePair<string, ADODB.Recordset> table in tables)
            {
                ADODB.Recordset recordset = table.Value;
                Console.WriteLine("Table {0}: {1}", table.Key, string.Join(", ", recordset.Fields.Select(f => f.Name + " " + f.Type)));
                for (recordset.MoveFirst(); !recordset.EOF; recordset.MoveNext())
                    Console.WriteLine("  " + string.Join(", ", recordset.Fields.Select(f => f.Value)));
            }
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            string key = @"CLSID\" + typeof(RMComClass).GUID.ToString("B");
            if (args.Contains("/regserver"))
                using (RegistryKey server = Registry.ClassesRoot.CreateSubKey(key + @"\LocalServer32"))
                    server.SetValue("", typeof(Program).Assembly.Location);
            else if (args.Contains("/unregserver"))
                Registry.ClassesRoot.DeleteSubKeyTree(key, false);
        }
    }
}
