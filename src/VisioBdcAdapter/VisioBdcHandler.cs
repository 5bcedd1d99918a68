/*
 * Serves Visio diagram data from an external SharePoint list, using the asynchronous add-on data
 * handler pattern. BeginGetData stores the request context and queues ThreadWorker on the thread
 * pool. The worker runs RefreshDataset, which reads Site and ExternalList from the inherited
 * connection string, calls GetData to copy every list item into a DataTable, and adds that table
 * to the inherited Data set. Failures are stored in Error rather than thrown. The worker then
 * marks the handler complete and invokes the callback, after which EndGetData returns Data only
 * when Error is null. When ASP.NET tracing is on, logFile_TraceFinished appends the request's
 * trace records to a log file.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using System.Web;
using System.Data;
using System.Data.Common;
using Microsoft.Office.Visio.Server;
using Microsoft.SharePoint;
using Microsoft.DalmeDor;

namespace VisioBdcAdapter
{
    /// <summary>
    /// One instance serves one request: it is both the data handler and the IAsyncResult handed
    /// back by BeginGetData, so the request state lives in its fields.
    /// </summary>
    public class VisioBdcHandler : AddonDataHandler, IAsyncResult
    {
        /// <summary>
        /// Set only by BeginGetData; the pool thread uses it for tracing, so it must be assigned
        /// before the work is queued.
        /// </summary>
        private HttpContext httpContext;
        private object asyncState;
        /// <summary>
        /// Flipped to true by ThreadWorker just before the callback runs; IsCompleted reports it.
        /// </summary>
        private bool completed = false;

        /// <summary>
        /// The function invoked by the ThreadPool when a thread is available.
        /// </summary>
        /// <param name="state">The async callback specified when calling BeginGetData</param>
        private void ThreadWorker(object state)
        {
            // The state object is the AsyncCallback that BeginGetData passed to QueueUserWorkItem.
            var callback = (AsyncCallback)state;
            try
            {
                RefreshDataset();
            }
            catch (AddonDataHandlerException ex)
            {
                // Exceptions are recorded instead of escaping the pool thread; EndGetData sees a
                // non-null Error and returns null.
                Error = ex;
            }
            catch (Exception exception)
            {
                // Any other exception is wrapped so that Error always holds an
                // AddonDataHandlerException, with the original kept as the inner exception.
                Error = new AddonDataHandlerException("!! Unexpected VisioBdcAdapter Exception !!", exception);
            }
            // Set before the callback so that IsCompleted already reads true when the caller
            // reacts to it.
            completed = true;
            callback(this);
        }
        /// <summary>
        /// Populate Data with all the lists and their data
        /// </summary>
        private void RefreshDataset()
        {
            TraceContext traceContext = null;
            // The file-writing handler is attached only when tracing is enabled, so no log file is
            // touched otherwise.
            if (httpContext.Trace.IsEnabled)
            {
                traceContext = httpContext.Trace;
                traceContext.TraceFinished += new TraceContextEventHandler(logFile_TraceFinished);
            }
            try
            {
                // Reading the user's name can throw, for example when no user is attached; the
                // catch below writes a placeholder instead of failing the refresh.
                httpContext.Trace.Write("DATA MODULE TRACE", "User.Identity.Name: " + httpContext.User.Identity.Name);
            }
            catch
            {
                httpContext.Trace.Write("DATA MODULE TRACE - EXCEPTION", "User.Identity.Name: NOT AVAILABLE");
            }

            // Clearing the set first keeps a repeated refresh on the same handler from
            // accumulating tables.
            Data.Reset();
            httpContext.Trace.Write("DATA MODULE TRACE", "this.Data.Reset() called");
            httpContext.Trace.Write("DATA MODULE TRACE", this.ConnectionString);
            // The connection string is parsed as key=value pairs with case-insensitive keys; for
            // example, "Site=...;ExternalList=Orders" yields a site value and the list name
            // Orders.
            DbConnectionStringBuilder connection = new DbConnectionStringBuilder();
            connection.ConnectionString = this.ConnectionString;


            object site;
            object list;

            // The delegate is invoked directly below, not passed to SPSecurity, so GetData runs
            // under the request's own identity.
            SPSecurity.CodeToRunElevated getDataAction = null;
            {
                // Data Recordset Connect String check
                if (!connection.TryGetValue("Site", out site) || string.IsNullOrEmpty(site as string))
                {
                    httpContext.Trace.Write("DATA MODULE - EXCEPTION", "Site not specified in CommandString for datarecordset.");
                    throw new AddonDataHandlerException("Site not specified in CommandString for datarecordset.");
                }

                if (!connection.TryGetValue("ExternalList", out list) || string.IsNullOrEmpty(list as string))
                {
                    httpContext.Trace.Write("DATA MODULE - EXCEPTION", "List not specified in CommandString for datarecordset.");
                    throw new AddonDataHandlerException("List not specified in CommandString for datarecordset.");
                }

                string siteUrl = site as string;
                httpContext.Trace.Write("DATA MODULE TRACE", siteUrl);
                if (siteUrl == null || siteUrl.Length == 0)
                {
                    httpContext.Trace.Write("DATA MODULE - EXCEPTION", "Site argument is empty.");
                    throw new AddonDataHandlerException("Site argument is empty.");
                }

                string listName = list as string;
                httpContext.Trace.Write("DATA MODULE TRACE", listName);
                if (listName == null || listName.Length == 0)
                {
                    httpContext.Trace.Write("DATA MODULE - EXCEPTION", "ExternalList argument is empty.");
                    throw new AddonDataHandlerException("ExternalList argument is empty.");
                }
                httpContext.Trace.Write("DATA MODULE arguments - site: " + siteUrl + ", list: " + listName);



                DataTable dt = null;
                try
                {
                    // dt is captured by the anonymous method and assigned when the delegate runs.
                    getDataAction = delegate { dt = GetData(siteUrl, listName); };
                    getDataAction();
                }
                catch (Exception ex)
                {
                    // Every failure inside GetData reaches the user as this generic message; the
                    // cause stays in the inner exception.
                    throw new AddonDataHandlerException("There was an error refreshing the data for this diagram.  If this persists please contact the administrator.", ex);
                }
                // GetData returns null when the list yields no items, because the table is only
                // created on the first item, so an empty list ends in the error below.
                if (dt != null)
                {
                    this.Data.Tables.Add(dt);
                }
                else
                {
                    throw new AddonDataHandlerException("An unknown error occurred while refreshing the data for this diagram.  If this persists please contact the administrator.");
                }


            }
            httpContext.Trace.Write("DATA MODULE TRACE", "Data.Tables.Add() called.");
            httpContext.Trace.Write("DATA MODULE TRACE", "InternalWorker() complete.");
        }

        /// <summary>
        /// Returns a DataTable with the data from an external sharepoint list. SiteUrl and ListName cannot be an empty string.
        /// </summary>
        private DataTable GetData(string siteUrl, string listName)
        {
            // Only empty strings are checked here; RefreshDataset has already rejected null and
            // empty values.
            if (siteUrl == string.Empty || listName == string.Empty)
            {
                return null;
            }
            
            DataTable tableResult = null;
            try
            {
                // The using blocks dispose the SPSite and SPWeb once the table has been filled.
                using (SPSite site = new SPSite(siteUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPList reportList = web.Lists[listName];
                        if (reportList != null)
                        {
                            // Items are read inside a service context scope for the site, which is
                            // disposed when the read ends.
                            using (SPServiceContextScope scope = new SPServiceContextScope(SPServiceContext.GetContext(site)))
                            {
                                SPQuery query = new SPQuery();
                                // An empty CAML query applies no filter or ordering.
                                query.Query = "";
                                SPListItemCollection reportColl = reportList.GetItems(query);
                                if (reportColl != null)
                                {
                                    foreach (SPListItem reportItem in reportColl)
                                    {
                                        // The schema is built lazily from the first item's fields.
                                        // Columns are named by field title, so two fields with the
                                        // same title make Columns.Add throw a
                                        // DuplicateNameException.
                                        if (tableResult == null)
                                        {
                                            tableResult = new DataTable(listName);
                                            httpContext.Trace.Write("DATA MODULE TRACE", "Building DataTable.");
                                            foreach (SPField field in reportItem.Fields)
                                            {
                                                // For example, a field of type "Currency" becomes a
                                                // double column, and "Note" becomes a string column.
                                                Type t = SPFieldTypeConversion.GetTypeFromTypeAsString(field.TypeAsString);
                                                DataColumn column = new DataColumn(field.Title, t);
                                                tableResult.Columns.Add(column);
                                            }
                                        }
                                        // Rows.Add with no arguments appends a row of default
                                        // values and returns it for filling.
                                        DataRow row = tableResult.Rows.Add();
                                        httpContext.Trace.Write("DATA MODULE TRACE", "Adding DataRow to DataTable.");
                                        foreach (DataColumn col in tableResult.Columns)
                                        {
                                            httpContext.Trace.Write("DATA MODULE TRACE", "Next Column Name - " + col.ColumnName);
                                            // The column name, which is a field title, is resolved
                                            // back to its field, and the item is indexed by that
                                            // title.
                                            object value = reportItem[reportItem.Fields.GetField(col.ColumnName).Title];
                                            if (value == null)
                                            {
                                                // A DataRow stores missing values as DBNull.Value,
                                                // not null.
                                                value = DBNull.Value;
                                            }
                                            // The value must convert to the column's type; for
                                            // example, a Number field's value is stored in a
                                            // double column.
                                            row[col.ColumnName] = value;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception except)
            {
                // The full exception text goes to System.Diagnostics trace listeners before it
                // propagates to RefreshDataset.
                Trace.WriteLine(except.ToString());
                throw except;
            }
            return tableResult;
        }

        /// <summary>
        /// Runs when the request's trace finishes. It appends one block per request, separated by a
        /// dashed line, to a log file in the usage log directory.
        /// </summary>
        private void logFile_TraceFinished(object sender, TraceContextEventArgs e)
        {
            string usageLogDir = string.Empty;
            try
            {
                // If the key or value is absent, the resulting exception is swallowed and
                // usageLogDir stays empty, so no writer is created.
                using (RegistryKey usageLogRegistryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\14.0\WSS"))
                {
                    usageLogDir = usageLogRegistryKey.GetValue("UsageLogDir").ToString();
                }
            }
            catch (Exception)
            {
            }
            StreamWriter streamWriter = null;
            if (usageLogDir != null && usageLogDir.Length > 0 && Directory.Exists(usageLogDir))
            {
                // The file name is appended directly to the directory value, so the registry value
                // must end with a path separator. For example, "D:\Logs\" gives
                // "D:\Logs\VisioBdcAdapter_Trace.log". The second argument opens the file in
                // append mode.
                streamWriter = new StreamWriter(usageLogDir + @"VisioBdcAdapter_Trace.log", true);
            }
            StringBuilder logBuilder = new StringBuilder();
            logBuilder.Append("*---------------------------------------------------------------*");
            foreach (TraceContextRecord record in e.TraceRecords)
            {
                logBuilder.Append(Environment.NewLine);
                // The stamp is the moment of writing, not the record's own time, so all records in
                // a block show nearly the same time.
                logBuilder.Append(DateTime.Now);
                logBuilder.Append(" : ");
                if (record.Category.Length > 0)
                {
                    logBuilder.Append(record.Category);
                }
                else
                {
                    logBuilder.Append("No Category");
                }
                logBuilder.Append(" : ");
                logBuilder.Append(record.Message);
            }
            logBuilder.Append(Environment.NewLine);
            if (streamWriter != null)
            {
                streamWriter.WriteLine(logBuilder.ToString());
                streamWriter.Flush();
                streamWriter.Close();
            }
            else
            {
                // Without a usable directory, this exception is thrown from inside the trace
                // event.
                throw new AddonDataHandlerException("Trace is enabled but the log file location either does not exist or access is denied.");
            }
        }
        #region IAsyncResult Members
        /// <summary>
        /// Accepts the 1st Phase of the Visio Request Pipeline.
        /// 
        /// This method is async in that the work will be queued to a threadpool thread, but the request will be
        /// returned immediately and a thread carried over in the next steps.  This allows the web server threads to not
        /// have to spin while the data is being retrieved.
        /// </summary>
        /// <param name="context">The HttpContext for the current request.</param>
        /// <param name="callback">The async callback to be used when completing the request</param>
        public override IAsyncResult BeginGetData(HttpContext context, AsyncCallback callback, object asyncState)
        {
            // Both fields are stored before queuing, so the pool thread finds them set.
            this.asyncState = asyncState;
            this.httpContext = context;

            // Queue a Request for the ThreadPool. At this time it will call ThreadWorker.
            ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadWorker), callback);
            // The handler returns itself as the IAsyncResult; completion is signalled only through
            // the callback and IsCompleted.
            return this;
        }

        /// <summary>
        /// Alerts the add-in that the request has been cancelled.
        /// This method is called when a request times out on the client-side.
        /// </summary>
        public override void Cancel()
        {
            // Cancelling only writes a trace line; the queued refresh keeps running.
            httpContext.Trace.Write("DATA MODULE TRACE", "Cancel() called.");
        }

        /// <summary>
        /// Accepts the Final Phase of the Visio Request Pipeline
        /// This method is called the 3rd time and returns the requested data.
        /// </summary>
        /// <param name="result">The IAsyncResult for the previous call to the AddonDataHandler</param>
        /// <returns>The populated DataSet</returns>
        public override DataSet EndGetData(IAsyncResult result)
        {
            // Return the requested data
            DataSet ds = null;
            // Any recorded error makes this return null instead of partial data.
            if (this.Error == null)
            {
                ds = this.Data;
            }
            return ds;
        }

        public object AsyncState
        {
            get { return this.asyncState; }
        }

        public WaitHandle AsyncWaitHandle
        {
            // No wait handle is offered, so callers cannot block on completion.
            get { return null; }
        }

        public bool CompletedSynchronously
        {
            // The work always runs on a pool thread, so it never finishes synchronously.
            get { return false; }
        }

        public bool IsCompleted
        {
            get { return completed; }
        }
        #endregion
    }
}
