/*
 * Exercises RMActiveX against the RMReport stub. It decodes base64 page data, hands each job to
 * the stub and captures the stub's console listing. It also checks that payloads that are not a
 * DataSet are rejected and that IObjectSafety queries get per-interface flags. Output is captured
 * by swapping the process-wide Console.Out, which is why parallel test runs are switched off.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brivato.Erp.ActiveX.Tests
{
    public class RMActiveXTests
    {
        /// <summary>
        /// Its OnDeserialized hook sets the static Made flag, which stays false only if no
        /// deserializer ever built one from a payload.
        /// </summary>
        [Serializable]
        class NotADataSet
        {
            public static bool Made;

            [OnDeserialized]
            void Deserialized(StreamingContext context) { Made = true; }
        }

        /// <summary>
        /// Any three bytes do; the listing reports them as 3 bytes.
        /// </summary>
        static readonly byte[] Report = { 1, 2, 3 };

        /// <summary>
        /// The Date column holds today's date, so row assertions stop before its text; extraColumn
        /// adds a column of the given type.
        /// </summary>
        static DataSet Orders(Type extraColumn = null)
        {
            DataTable table = new DataTable("Orders");
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Date", typeof(DateTime));
            if (extraColumn != null) table.Columns.Add("Extra", extraColumn);
            table.Rows.Add(1, "Apple", DateTime.Today);
            table.Rows.Add(2, "Pear", DateTime.Today);
            DataSet data = new DataSet();
            data.Tables.Add(table);
            return data;
        }

        static string Base64(object data)
        {
            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, data);
            return Convert.ToBase64String(stream.ToArray());
        }

        /// <summary>
        /// The finally restores the real console even when job throws, and the control is disposed
        /// before the output is read.
        /// </summary>
        static string Listing(Action<RMActiveX> job)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                using (RMActiveX control = new RMActiveX())
                    job(control);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void InitWebReportDecodesReportAndDataSet()
        {
            using (RMActiveX control = new RMActiveX())
            {
                control.InitWebReport("orders.rmf", Convert.ToBase64String(Report), Base64(Orders()));
                Assert.Equal("orders.rmf", control.FileName);
                Assert.Equal(Report, control.ReportStream);
                Assert.Equal("Pear", control.PrintData.Tables["Orders"].Rows[1]["Name"]);
                // Invalid base64 in the data argument must surface as FormatException.
                Assert.Throws<FormatException>(() => control.InitWebReport("orders.rmf", "AQID", "not base64!"));
                Assert.ThrowsAny<Exception>(() => control.InitWebReport("orders.rmf", "AQID", Base64(new NotADataSet())));
                // Made is never reset, so this holds only while no other test deserializes
                // NotADataSet.
                Assert.False(NotADataSet.Made, "only a DataSet may come out of the page's data");
            }
        }

        /// <summary>
        /// PrintDialog also ends in the stub's PrintReport, hence mode Print.
        /// </summary>
        [Theory]
        [InlineData("PreviewReport", "Preview")]
        [InlineData("Print", "Print")]
        [InlineData("PrintDialog", "Print")]
        [InlineData("Design", "Design")]
        public void EachJobHandsReportAndEveryRowToReportMachine(string job, string mode)
        {
            string listing = Listing(control =>
            {
                control.InitWebReport("orders.rmf", Convert.ToBase64String(Report), Base64(Orders()));
                // The job method is found by name and must be public and parameterless for Invoke
                // with null arguments.
                typeof(RMActiveX).GetMethod(job).Invoke(control, null);
            });
            Assert.StartsWith(mode + " orders.rmf 3 bytes", listing);
            // Expected column types: int becomes adInteger, string becomes adVarChar and DateTime
            // becomes adDBTimeStamp.
            Assert.Contains("Table Orders: Id adInteger, Name adVarChar, Date adDBTimeStamp", listing);
            Assert.Contains("  1, Apple, ", listing);
            Assert.Contains("  2, Pear, ", listing);
        }

        [Fact]
        public void ColumnTypeWithoutCaseEndsInWarning()
        {
            WarningException warning = Assert.Throws<WarningException>(() => Listing(control =>
            {
                // A TimeSpan column has no type case in the control, which must end in a
                // WarningException and not a listing.
                control.InitReport("orders.rmf", Report, Orders(typeof(TimeSpan)));
                control.PreviewReport();
            }));
            Assert.StartsWith("加载RM控件出错", warning.Message);
        }

        [Fact]
        public void NoReportBytesAndNoDataStillPrint()
        {
            string listing = Listing(control =>
            {
                // Null report bytes and null data are both allowed; the stub then prints only its
                // header, with 0 bytes and no table.
                control.InitReport("empty.rmf", null, null);
                control.Print();
            });
            Assert.Equal("Print empty.rmf 0 bytes" + Environment.NewLine, listing);
        }

        [Fact]
        public void ObjectSafetyAnswersTheBrowser()
        {
            Guid dispatch = new Guid("00020400-0000-0000-C000-000000000046");
            Guid storage = new Guid("0000010A-0000-0000-C000-000000000046");
            Guid other = Guid.NewGuid();
            int supported = 0, enabled = 0;
            const int E_FAIL = unchecked((int)0x80004005), E_NOINTERFACE = unchecked((int)0x80004002);
            using (RMActiveX control = new RMActiveX())
            {
                IObjectSafety safety = control;
                Assert.Equal(0, safety.GetInterfaceSafetyOptions(ref dispatch, ref supported, ref enabled));
                // For IDispatch, 3 (untrusted caller 1 plus untrusted data 2) is supported but
                // only 1 is enabled.
                Assert.Equal(3, supported);
                Assert.Equal(1, enabled);
                // For the storage IID only the untrusted-data bit, 2, is enabled.
                Assert.Equal(0, safety.GetInterfaceSafetyOptions(ref storage, ref supported, ref enabled));
                Assert.Equal(2, enabled);
                Assert.Equal(E_NOINTERFACE, safety.GetInterfaceSafetyOptions(ref other, ref supported, ref enabled));
                Assert.Equal(0, safety.SetInterfaceSafetyOptions(ref dispatch, 1, 1));
                Assert.Equal(0, safety.SetInterfaceSafetyOptions(ref storage, 2, 2));
                // Asking for data safety on IDispatch is refused with E_FAIL, while an unknown IID
                // gives E_NOINTERFACE.
                Assert.Equal(E_FAIL, safety.SetInterfaceSafetyOptions(ref dispatch, 2, 2));
                Assert.Equal(E_NOINTERFACE, safety.SetInterfaceSafetyOptions(ref other, 1, 1));
            }
        }
    }
}
