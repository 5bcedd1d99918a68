// The example host: it does Visio Services' part of a data refresh and no more.
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web;
using VisioBdcAdapter;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Refreshes the data of the connection string in the first argument; --trace turns tracing on.
        /// </summary>
        public static int Main(string[] args)
        {
            HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            context.Trace.IsEnabled = Array.IndexOf(args, "--trace") >= 0;
            VisioBdcHandler handler = new VisioBdcHandler();
            handler.ConnectionString = args[0];
            DataSet data = GetData(handler, context, TimeSpan.FromSeconds(30));
            if (data == null)
            {
                Console.Error.WriteLine(handler.Error.Message);
            }
            else
            {
                data.WriteXml(Console.Out);
                Console.WriteLine();
            }
            FinishTrace(context.Trace);
            return data == null ? 1 : 0;
        }

        /// <summary>
        /// Sets the request's user on the thread, as ASP.NET does, calls BeginGetData, waits for the callback
        /// up to the time-out, calls Cancel() when it passes, then EndGetData.
        /// </summary>
        public static DataSet GetData(VisioBdcHandler handler, HttpContext context, TimeSpan timeout)
        {
            ManualResetEvent called = new ManualResetEvent(false);
            Thread.CurrentPrincipal = context.User;
            IAsyncResult result = handler.BeginGetData(context, delegate { called.Set(); }, null);
            if (!called.WaitOne(timeout))
            {
                handler.Cancel();
            }
            return handler.EndGetData(result);
        }

        /// <summary>
        /// Ends a traced request as ASP.NET does: raises TraceContext.TraceFinished with the request's records.
        /// Mono's System.Web keeps the records, HTML-encoded, but never raises the event.
        /// </summary>
        public static void FinishTrace(TraceContext trace)
        {
            if (!trace.IsEnabled)
            {
                return;
            }
            BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
            object data = typeof(TraceContext).GetField("data", hidden).GetValue(trace);
            ArrayList records = new ArrayList();
            foreach (object info in (IEnumerable)data.GetType().GetField("info", hidden).GetValue(data))
            {
                Type type = info.GetType();
                string message = (string)type.GetField("Message").GetValue(info);
                message = HttpUtility.HtmlDecode(message.Replace("&nbsp;", " ").Replace("<br>", "\n"));
                records.Add(new TraceContextRecord((string)type.GetField("Category").GetValue(info), message, (bool)type.GetField("IsWarning").GetValue(info), null));
            }
            EventHandlerList events = (EventHandlerList)typeof(TraceContext).GetField("events", hidden).GetValue(trace);
            object key = typeof(TraceContext).GetField("traceFinishedEvent", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            TraceContextEventHandler finished = (TraceContextEventHandler)events[key];
            if (finished != null)
            {
                finished(trace, new TraceContextEventArgs(records));
            }
        }
    }
}
