/*
 * Runs the refresh path end to end against a temporary content folder: the static constructor
 * writes three list files and points SHAREPOINT_CONTENT at them, and each test fills a connection
 * string and goes through Program.GetData as the host does. Trace tests also point the WSS
 * registry key's UsageLogDir at a fresh folder and call Program.FinishTrace to make the handler
 * write its log. xUnit builds a new instance for each test, so every test gets its own handler and
 * context. Each test's Dispose puts back the registry value it found.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Web;
using Example;
using Microsoft.DalmeDor;
using Microsoft.Office.Visio.Server;
using Microsoft.Win32;
using VisioBdcAdapter;
using Xunit;

namespace Tests
{
    public class VisioBdcHandlerTests : IDisposable
    {
        /// <summary>
        /// ExternalList is left empty so a test appends the list name, as in Site + "Orders".
        /// </summary>
        private const string Site = "Site=http://localhost/sites/test;ExternalList=";
        /// <summary>
        /// CreateSubKey opens the key, or creates it if it is absent; the trace tests set
        /// UsageLogDir on it to choose where the log goes.
        /// </summary>
        private static readonly RegistryKey WssKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\14.0\WSS");
        private static readonly string Content = Path.Combine(Path.GetTempPath(), "VisioBdcAdapterTests");
        /// <summary>
        /// Read before each test; null means the value did not exist, and Dispose then deletes it
        /// rather than writing null back.
        /// </summary>
        private readonly object usageLogDir = WssKey.GetValue("UsageLogDir");
        private readonly HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
        private readonly VisioBdcHandler handler = new VisioBdcHandler();

        static VisioBdcHandlerTests()
        {
            Directory.CreateDirectory(Path.Combine(Content, "localhost/sites/test"));
            Environment.SetEnvironmentVariable("SHAREPOINT_CONTENT", Content);
            // The second row's empty Customer reads as null from SPListItem, which the refresh
            // test expects as DBNull.Value.
            WriteList("Orders", "ID:Counter,Customer:Text,Total:Currency,Paid:Boolean,Due:DateTime", "1,Contoso,12.5,True,2026-01-31", "2,,7,False,2026-02-28");
            WriteList("Empty", "ID:Counter,Customer:Text");
            WriteList("Salaries", "ID:Counter,Salary:Currency", "1,5000");
            // Only "manager" may read Salaries; any other name in the thread's principal makes the
            // list lookup throw UnauthorizedAccessException.
            File.WriteAllText(Path.Combine(Content, "localhost/sites/test/Salaries.readers"), "manager");
        }

        public void Dispose()
        {
            if (usageLogDir == null)
            {
                WssKey.DeleteValue("UsageLogDir", false);
            }
            else
            {
                WssKey.SetValue("UsageLogDir", usageLogDir);
            }
        }

        private static void WriteList(string name, params string[] lines)
        {
            File.WriteAllLines(Path.Combine(Content, "localhost/sites/test/" + name + ".csv"), lines);
        }

        /// <summary>
        /// Reuses this test's handler and context, so Error and the trace state stay readable after
        /// the call.
        /// </summary>
        private DataSet Refresh(string connectionString)
        {
            handler.ConnectionString = connectionString;
            return Program.GetData(handler, context, TimeSpan.FromSeconds(30));
        }

        [Fact]
        public void RefreshReturnsTheListAsATypedTable()
        {
            DataTable table = Refresh(Site + "Orders").Tables["Orders"];

            Assert.Null(handler.Error);
            // Field types map one to one: Counter to int, Text to string, Currency to double,
            // Boolean to bool, DateTime to DateTime.
            Assert.Equal(new[] { typeof(int), typeof(string), typeof(double), typeof(bool), typeof(DateTime) }, table.Columns.Cast<DataColumn>().Select(column => column.DataType));
            Assert.Equal(new object[] { 1, "Contoso", 12.5, true, new DateTime(2026, 1, 31) }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { 2, DBNull.Value, 7.0, false, new DateTime(2026, 2, 28) }, table.Rows[1].ItemArray);
        }

        [Theory]
        [InlineData("ExternalList=Orders", "Site not specified in CommandString for datarecordset.")]
        [InlineData("Site=;ExternalList=Orders", "Site not specified in CommandString for datarecordset.")]
        [InlineData("Site=http://localhost/sites/test", "List not specified in CommandString for datarecordset.")]
        public void ConnectionStringMistakesSetError(string connectionString, string message)
        {
            // A bad connection string gives a null DataSet, with the reason only in handler.Error.
            Assert.Null(Refresh(connectionString));
            Assert.Equal(message, handler.Error.Message);
        }

        [Fact]
        public void UnknownListGivesTheRefreshErrorWithItsCause()
        {
            Assert.Null(Refresh(Site + "Missing"));
            Assert.StartsWith("There was an error refreshing the data for this diagram.", handler.Error.Message);
            Assert.NotNull(handler.Error.InnerException);
        }

        [Fact]
        public void ListIsReadWithTheRequestingUsersRights()
        {
            // GetData copies this user onto the thread, and "clerk" is not in Salaries.readers, so
            // the lookup is denied.
            context.User = new GenericPrincipal(new GenericIdentity("clerk"), null);

            Assert.Null(Refresh(Site + "Salaries"));
            Assert.IsType<UnauthorizedAccessException>(handler.Error.InnerException);
        }

        [Fact]
        public void ListWithNoItemsGivesTheUnknownError()
        {
            // Empty has only its header row, so GetItems returns no items, and that ends in the
            // unknown error rather than an empty table.
            Assert.Null(Refresh(Site + "Empty"));
            Assert.StartsWith("An unknown error occurred while refreshing the data for this diagram.", handler.Error.Message);
        }

        [Fact]
        public void FieldTypesMapToColumnTypes()
        {
            Assert.Equal(typeof(bool), SPFieldTypeConversion.GetTypeFromTypeAsString("Attachments"));
            Assert.Equal(typeof(int), SPFieldTypeConversion.GetTypeFromTypeAsString("Integer"));
            Assert.Equal(typeof(double), SPFieldTypeConversion.GetTypeFromTypeAsString("Number"));
            Assert.Equal(typeof(DateTime), SPFieldTypeConversion.GetTypeFromTypeAsString("DateTime"));
            Assert.Equal(typeof(Guid), SPFieldTypeConversion.GetTypeFromTypeAsString("Guid"));
            Assert.Equal(typeof(string), SPFieldTypeConversion.GetTypeFromTypeAsString("Lookup"));
        }

        [Fact]
        public void TracedRefreshIsLoggedAtTheEndOfTheRequest()
        {
            string log = UseLogFolder();
            context.Trace.IsEnabled = true;
            Refresh(Site + "Orders");
            // The log is expected only after FinishTrace raises TraceFinished, so the assertion
            // needs this call.
            Program.FinishTrace(context.Trace);

            Assert.Contains("DATA MODULE TRACE : Data.Tables.Add() called.", File.ReadAllText(log));
        }

        [Fact]
        public void TraceWithoutLogFolderThrows()
        {
            // This folder is never created, so writing the log at the end of the request fails.
            WssKey.SetValue("UsageLogDir", Path.Combine(Content, "missing/"));
            context.Trace.IsEnabled = true;
            Refresh(Site + "Orders");

            AddonDataHandlerException error = Assert.Throws<AddonDataHandlerException>(() => Program.FinishTrace(context.Trace));
            Assert.Equal("Trace is enabled but the log file location either does not exist or access is denied.", error.Message);
        }

        [Fact]
        public void RequestPastItsTimeOutIsCancelled()
        {
            string log = UseLogFolder();
            context.Trace.IsEnabled = true;
            ManualResetEvent release = new ManualResetEvent(false);
            // Any read of this user's name blocks until release is set; the test relies on that to
            // hold the refresh past the 100 ms time-out, so GetData calls Cancel.
            context.User = new GenericPrincipal(new WaitingIdentity(release), null);
            handler.ConnectionString = Site + "Orders";
            Program.GetData(handler, context, TimeSpan.FromMilliseconds(100));
            // Unblocks the refresh so it can finish; SpinUntil then waits for IsCompleted so that
            // every trace record exists before FinishTrace reads them.
            release.Set();
            SpinWait.SpinUntil(() => handler.IsCompleted);
            Program.FinishTrace(context.Trace);

            Assert.Contains("DATA MODULE TRACE : Cancel() called.", File.ReadAllText(log));
        }

        private static string UseLogFolder()
        {
            // A new folder for each call keeps one test's log from showing up in another's
            // assertions; the trailing "/" matters because the log path is joined by plain
            // concatenation.
            string folder = Path.Combine(Content, Guid.NewGuid().ToString()) + "/";
            Directory.CreateDirectory(folder);
            WssKey.SetValue("UsageLogDir", folder);
            return folder + "VisioBdcAdapter_Trace.log";
        }

        /// <summary>
        /// A user whose name is known only when released: the refresh waits on it past the host's time-out.
        /// </summary>
        private class WaitingIdentity : GenericIdentity
        {
            private readonly WaitHandle release;

            public WaitingIdentity(WaitHandle release)
                : base("user")
            {
                this.release = release;
            }

            /// <summary>
            /// Blocks every caller, not only the first, until the handle is set; after that it
            /// returns "user".
            /// </summary>
            public override string Name
            {
                get
                {
                    release.WaitOne();
                    return base.Name;
                }
            }
        }
    }
}
