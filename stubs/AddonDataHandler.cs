// Stand-in for Visio Services (Microsoft.Office.Visio.Server): the base class of a custom data provider
// and its exception, with only the members that VisioBdcHandler uses. Visio Services creates the provider,
// sets ConnectionString, calls BeginGetData, EndGetData and, on a client time-out, Cancel.
using System;
using System.Data;
using System.Web;

namespace Microsoft.Office.Visio.Server
{
    /// <summary>
    /// The base class of a custom data provider for a data-linked diagram.
    /// </summary>
    public abstract class AddonDataHandler
    {
        private readonly DataSet data = new DataSet();

        /// <summary>
        /// The connection string of the diagram's data recordset.
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// The DataSet that the provider fills and Visio Services binds to the shapes.
        /// </summary>
        public DataSet Data
        {
            get { return data; }
        }

        /// <summary>
        /// The error that the refresh ended with, or null.
        /// </summary>
        public AddonDataHandlerException Error { get; set; }

        public abstract IAsyncResult BeginGetData(HttpContext context, AsyncCallback callback, object asyncState);

        public abstract DataSet EndGetData(IAsyncResult result);

        public abstract void Cancel();
    }

    /// <summary>
    /// The error of a custom data provider, shown to the user of the diagram.
    /// </summary>
    public class AddonDataHandlerException : Exception
    {
        public AddonDataHandlerException(string message)
            : base(message)
        {
        }

        public AddonDataHandlerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
