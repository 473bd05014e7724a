/*
 * Wraps a report COM object in a Windows Forms user control that can be hosted as an ActiveX
 * control and scripted from a web page. A caller first supplies a file name, report definition
 * bytes and a DataSet, either directly through InitReport or as Base64 text through InitWebReport;
 * these are only stored. Each Design, Print, PrintDialog or PreviewReport call then builds a fresh
 * RMCom, which creates the COM object, loads the stored values with every table converted to an
 * ADO recordset, and runs one mode. The IObjectSafety methods answer the host's queries about
 * scripting and initializing the control.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data;
using System.Runtime.InteropServices;
namespace Brivato.Erp.ActiveX
{
    /// <summary>
    /// The fixed Guid gives the control a stable COM class identity, so hosts that refer to this
    /// identifier stop finding the control if it changes.
    /// </summary>
    [Guid("8EED3F1C-5277-4327-8F78-6FFD6ABCB741")]
    public class RMActiveX : UserControl,IObjectSafety
    {
        #region RM激活控件的代码,针对安全网站使用(不要改动)
        //实现对一系列安全接口的支持 
        const string _IID_IDispatch = "{00020400-0000-0000-C000-000000000046}";
        /// <summary>
        /// These strings are compared with riid.ToString("B").ToUpperInvariant(), so they must stay
        /// braced and upper-case or no case below will ever match.
        /// </summary>
        const string _IID_IDispatchEx = "{A6EF9860-C720-11D0-9337-00A0C90DCAA9}";
        const string _IID_IPersistStorage = "{0000010A-0000-0000-C000-000000000046}";
        const string _IID_IPersistStream = "{00000109-0000-0000-C000-000000000046}";
        const string _IID_IPersistPropertyBag = "{37D84F60-42CB-11CE-8135-00AA004BB851}";

        /// <summary>
        /// The two options are separate bits, so their OR, 3, reports both as supported.
        /// </summary>
        const int INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001;// Caller of interface is untrusted
        const int INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002;// Data passed into interface is untrusted

        const int S_OK = 0;
        /// <summary>
        /// The unchecked cast is needed because these HRESULT values exceed int.MaxValue as hex
        /// literals.
        /// </summary>
        const int E_FAIL = unchecked((int)0x80004005);
        const int E_NOINTERFACE = unchecked((int)0x80004002);
        /// <summary>
        /// Both flags start true and are only read here; clearing one makes the matching interface
        /// group report and accept no options.
        /// </summary>
        bool _fSafeForScripting = true;
        bool _fSafeForInitializing = true;

        /// <summary>
        /// Reports which options each interface supports and which are currently enabled, choosing
        /// by the interface's formatted IID string.
        /// </summary>
        public int GetInterfaceSafetyOptions(ref Guid riid,
                                ref int pdwSupportedOptions, ref int pdwEnabledOptions)
        {
            int Rslt = E_FAIL;

            // For example, the IDispatch IID becomes "{00020400-0000-0000-C000-000000000046}",
            // which matches the first case.
            string guid = riid.ToString("B").ToUpperInvariant();
            // Written before the switch, so even an unrecognized interface gets 3 back in
            // pdwSupportedOptions.
            pdwSupportedOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER |
                              INTERFACESAFE_FOR_UNTRUSTED_DATA;
            switch (guid)
            {
                case _IID_IDispatch:
                case _IID_IDispatchEx:
                    Rslt = S_OK;
                    // Reset to 0 first, so when scripting is turned off the caller sees no enabled
                    // options instead of a stale value.
                    pdwEnabledOptions = 0;
                    if (_fSafeForScripting == true)
                        pdwEnabledOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER;
                    break;
                case _IID_IPersistStorage:
                case _IID_IPersistStream:
                case _IID_IPersistPropertyBag:
                    Rslt = S_OK;
                    pdwEnabledOptions = 0;
                    if (_fSafeForInitializing == true)
                        pdwEnabledOptions = INTERFACESAFE_FOR_UNTRUSTED_DATA;
                    break;
                default:
                    // For any other IID, pdwEnabledOptions is left as the caller passed it.
                    Rslt = E_NOINTERFACE;
                    break;
            }
            return Rslt;
        }


        /// <summary>
        /// Accepts a request only when the options it enables, after masking, are exactly the one
        /// bit that fits the interface group.
        /// </summary>
        public int SetInterfaceSafetyOptions(ref Guid riid,
                           int dwOptionSetMask, int dwEnabledOptions)
        {
            int Rslt = E_FAIL;

            string guid = riid.ToString("B").ToUpperInvariant();
            switch (guid)
            {
                case _IID_IDispatch:
                case _IID_IDispatchEx:
                    // For example, mask 3 with enabled 1 gives 1 and returns S_OK; enabled 3 gives
                    // 3, so E_FAIL stays the result.
                    if (((dwEnabledOptions & dwOptionSetMask) == INTERFACESAFE_FOR_UNTRUSTED_CALLER) 
                        && _fSafeForScripting==true)
                        Rslt = S_OK;
                    break;
                case _IID_IPersistStorage:
                case _IID_IPersistStream:
                case _IID_IPersistPropertyBag:
                    if (((dwEnabledOptions & dwOptionSetMask) == INTERFACESAFE_FOR_UNTRUSTED_DATA) 
                        && _fSafeForInitializing==true)
                        Rslt = S_OK;
                    break;
                default:
                    Rslt = E_NOINTERFACE;
                    break;
            }
            return Rslt;
        }
        #endregion

        /// <summary>
        /// Nothing in InitializeComponent assigns this, so Dispose skips it while it stays null.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public RMActiveX()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "RMActiveX";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// State stored by InitReport and read again by every RMCom built in the report methods.
        /// </summary>
        string fileName;
        byte[] reportStream;
        DataSet printData;

        public string FileName
        {
            set { fileName = value; }
            get { return fileName; }
        }

        public byte[] ReportStream
        {
            set { reportStream = value; }
            get { return reportStream; }
        }

        public DataSet PrintData
        {
            set { printData = value; }
            get { return printData; }
        }

        /// <summary>
        /// Takes the report and data as Base64 text; invalid Base64 in either argument makes
        /// Convert.FromBase64String throw FormatException before anything is stored.
        /// </summary>
        public void InitWebReport(string fileName, string reportValue, string dataValue)
        {
            byte[] reportStream = Convert.FromBase64String(reportValue);
            byte[] data = Convert.FromBase64String(dataValue);
            Serializer serializer = new Serializer();
            // The decoded bytes are turned into a DataSet by Serializer, then handled the same way
            // as the direct overload.
            DataSet ds = serializer.BinaryDeserialize<DataSet>(data);
            InitReport(fileName, reportStream, ds);
        }

        /// <summary>
        /// Only stores the values; no COM work happens until a report mode is run.
        /// </summary>
        public void InitReport(string fileName, byte[] reportStream, DataSet data)
        {
            FileName = fileName;
            ReportStream = reportStream;
            PrintData = data;
        }

        /// <summary>
        /// Each call builds a new RMCom, so the COM object is created and reloaded from the current
        /// properties every time.
        /// </summary>
        public void Design() 
        {
            RMCom rmReport = new RMCom(FileName, ReportStream, PrintData);
            rmReport.ExecReport(RMModel.Design);
        }

        public void Print()
        {
            RMCom rmReport = new RMCom(FileName, ReportStream, PrintData);
            rmReport.ExecReport(RMModel.Print);
        }

        public void PrintDialog()
        {
            RMCom rmReport = new RMCom(FileName, ReportStream, PrintData);
            rmReport.ExecReport(RMModel.Print);
        }

        public void PreviewReport()
        {
            RMCom rmReport = new RMCom(FileName, ReportStream, PrintData);
            // The COM object is released only after PreviewReport returns.
            rmReport.ExecReport(RMModel.Preview);
            try
            {
                rmReport.Dispose();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Owns one report COM object for a single run: the constructor loads it, ExecReport acts
        /// on it.
        /// </summary>
        private class RMCom : IDisposable
        {
            private PushRMReport.IRMCom rmReport;

            /// <summary>
            /// Order matters: the COM object is initialized before the name, stream and data are
            /// loaded; any failure becomes a WarningException that asks for the RM COM component to
            /// be installed and carries the original message.
            /// </summary>
            public RMCom(string fileName, byte[] reportStream, DataSet data)
            {
                try
                {
                    rmReport = new PushRMReport.RMComClass();
                    rmReport.InitReport(0);
                    SetFileName(fileName);
                    LoadStream(reportStream);
                    LoadDataSet(data);
                }
                catch (Exception ex)
                {
                    throw new WarningException("加载RM控件出错,请先安装RM Com组件!" + Environment.NewLine
                        + string.Format("详细情况:{0}", ex.Message));
                }
            }

            ~RMCom()
            {

            }

            private void SetFileName(string FileName)
            {
                rmReport.SetFileName(FileName);
            }

            private void LoadStream(byte[] ReportStream)
            {
                // A null stream is skipped instead of being passed to the COM object.
                if(ReportStream!=null)
                    rmReport.LoadFromStream(ReportStream);
            }

            private void LoadDataSet(DataSet data)
            {
                // Clearing first means a null DataSet leaves the report with no data.
                rmReport.ClearData();
                if (data != null)
                {
                    foreach (DataTable dt in data.Tables)
                    {
                        // Each table is loaded under its own TableName, so the report must refer
                        // to tables by those names.
                        rmReport.LoadData(dt.TableName, TransToRecordSet(dt));
                    }
                }
            }

            public void ExecReport(RMModel model)
            {
                // Print and any value not listed fall through to PrintReport.
                switch (model)
                {
                    case RMModel.Design: rmReport.DesignReport(); break;
                    case RMModel.Preview: rmReport.PreviewReport(); break;
                    case RMModel.Print://RM打印如下修改,和RM文件一样
                    default: rmReport.PrintReport(); break;
                }
            }

            /// <summary>
            /// Builds an in-memory ADO recordset that mirrors the table's columns and rows so the
            /// COM object can read it.
            /// </summary>
            private static ADODB.Recordset TransToRecordSet(DataTable table)
            {
                ADODB.Recordset recordset = new ADODB.Recordset();
                foreach (DataColumn column in table.Columns)
                {
                    // Fields are appended in column order so that index i below matches; each is
                    // nullable so DBNull values can be stored.
                    recordset.Fields.Append(column.ColumnName, GetDataType(column.DataType), column.MaxLength,
                        ADODB.FieldAttributeEnum.adFldIsNullable);
                }
                // Opened with no source or connection, so the recordset exists only in memory;
                // fields must be appended before this call.
                recordset.Open(Type.Missing, Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified,
                    ADODB.LockTypeEnum.adLockUnspecified, -1);
                foreach (DataRow row in table.Rows)
                {
                    // AddNew starts a new record that the loop below fills column by column.
                    recordset.AddNew(Type.Missing, Type.Missing);
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        try
                        {
                            recordset.Fields[i].Value = row[i];
                        }
                        catch
                        {
                            // When the direct assignment throws for a string, the text is
                            // round-tripped through the system default encoding, replacing
                            // characters it cannot hold, and assigned again; other failing values
                            // stay unset.
                            if ((row[i] is string) && row[i]!=null && row[i] != DBNull.Value) 
                            {
                                byte[] data = Encoding.Default.GetBytes(row[i].ToString());
                                string gbk = Encoding.Default.GetString(data);
                                recordset.Fields[i].Value = gbk;
                            }
                        }
                    }
                }
                return recordset;
            }

            /// <summary>
            /// Maps a column type to an ADO field type by its full type name; Decimal becomes
            /// adDouble, and an unlisted type such as System.TimeSpan throws an exception saying
            /// there is no matching data type.
            /// </summary>
            private static ADODB.DataTypeEnum GetDataType(Type dataType)
            {
                switch (dataType.ToString())
                {
                    case "System.Boolean": return ADODB.DataTypeEnum.adBoolean;
                    case "System.Char": return ADODB.DataTypeEnum.adChar;
                    case "System.DateTime": return ADODB.DataTypeEnum.adDBTimeStamp;
                    case "System.Decimal": return ADODB.DataTypeEnum.adDouble;
                    case "System.Double": return ADODB.DataTypeEnum.adDouble;
                    case "System.Int16": return ADODB.DataTypeEnum.adSmallInt;
                    case "System.Int32": return ADODB.DataTypeEnum.adInteger;
                    case "System.Int64": return ADODB.DataTypeEnum.adBigInt;
                    case "System.Single": return ADODB.DataTypeEnum.adSingle;
                    case "System.String": return ADODB.DataTypeEnum.adVarChar;
                    case "System.Byte[]": return ADODB.DataTypeEnum.adVarBinary;
                    case "System.Object": return ADODB.DataTypeEnum.adVariant;
                    case "System.Guid": return ADODB.DataTypeEnum.adGUID;
                    case "System.Byte": return ADODB.DataTypeEnum.adUnsignedTinyInt;
                    case "System.SByte": return ADODB.DataTypeEnum.adTinyInt;
                    case "System.UInt16": return ADODB.DataTypeEnum.adUnsignedSmallInt;
                    case "System.UInt32": return ADODB.DataTypeEnum.adUnsignedInt;
                    case "System.UInt64": return ADODB.DataTypeEnum.adUnsignedBigInt;
                    default: throw new Exception("没有对应的数据类型");
                }
            }

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// 打印模式
        /// </summary>
        public enum RMModel
        {
            /// <summary>
            /// Selects which COM call ExecReport makes.
            /// </summary>
            Preview, Print, Design
        }
    }

    /// <summary>
    /// COM definition of IObjectSafety, derived from IUnknown, which the host queries on the
    /// control.
    /// </summary>
    [ComImport, Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectSafety
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as the int result instead of turning failure codes into
        /// exceptions.
        /// </summary>
        [PreserveSig]
        int GetInterfaceSafetyOptions(ref Guid riid,
           [MarshalAs(UnmanagedType.U4)] ref int pdwSupportedOptions,
           [MarshalAs(UnmanagedType.U4)] ref int pdwEnabledOptions);
        [PreserveSig]
        int SetInterfaceSafetyOptions(ref Guid riid,
           [MarshalAs(UnmanagedType.U4)] int dwOptionSetMask,
           [MarshalAs(UnmanagedType.U4)] int dwEnabledOptions);
    }
}
