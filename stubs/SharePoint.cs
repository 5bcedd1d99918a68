// Stand-in for a SharePoint server's object model (Microsoft.SharePoint), with only the members that
// VisioBdcHandler calls. Its content is files on this machine: the environment variable SHAREPOINT_CONTENT
// names the content folder; a site is the folder named by its URL's host and path; a list is
// "<list name>.csv" there, its first row naming the fields as Title:TypeAsString, each further row an item.
// A list with a "<list name>.readers" file beside it is read only by the users named there, one a line;
// the user is the thread's principal, as the host sets it from the request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A site collection, found by its URL in the content folder.
    /// </summary>
    public class SPSite : IDisposable
    {
        private readonly string folder;

        public SPSite(string requestUrl)
        {
            Uri uri = new Uri(requestUrl);
            folder = Path.Combine(Environment.GetEnvironmentVariable("SHAREPOINT_CONTENT"), uri.Host + uri.AbsolutePath.TrimEnd('/'));
            if (!Directory.Exists(folder))
            {
                throw new FileNotFoundException("The Web application at " + requestUrl + " could not be found.");
            }
        }

        public SPWeb OpenWeb()
        {
            return new SPWeb(folder);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The site's web, holding its lists.
    /// </summary>
    public class SPWeb : IDisposable
    {
        public SPWeb(string folder)
        {
            Lists = new SPListCollection(folder);
        }

        public SPListCollection Lists { get; private set; }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The lists of a web, by name.
    /// </summary>
    public class SPListCollection
    {
        private readonly string folder;

        public SPListCollection(string folder)
        {
            this.folder = folder;
        }

        public SPList this[string listName]
        {
            get
            {
                string path = Path.Combine(folder, listName + ".csv");
                if (!File.Exists(path))
                {
                    throw new ArgumentException("List '" + listName + "' does not exist at this site.");
                }
                string readers = Path.Combine(folder, listName + ".readers");
                if (File.Exists(readers) && Array.IndexOf(File.ReadAllLines(readers), Thread.CurrentPrincipal.Identity.Name) < 0)
                {
                    throw new UnauthorizedAccessException("Access denied.");
                }
                return new SPList(path);
            }
        }
    }

    /// <summary>
    /// A list, read from its file.
    /// </summary>
    public class SPList
    {
        private readonly string path;

        public SPList(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Returns every item of the list: the stand-in reads no CAML, and the handler's query is empty.
        /// </summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            string[] lines = File.ReadAllLines(path);
            SPFieldCollection fields = new SPFieldCollection();
            foreach (string header in lines[0].Split(','))
            {
                string[] parts = header.Split(':');
                fields.Add(new SPField(parts[0], parts[1]));
            }
            SPListItemCollection items = new SPListItemCollection();
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length > 0)
                {
                    items.Add(new SPListItem(fields, lines[i].Split(',')));
                }
            }
            return items;
        }
    }

    public class SPQuery
    {
        public string Query { get; set; }
    }

    public class SPListItemCollection : List<SPListItem>
    {
    }

    /// <summary>
    /// An item of a list: its values by field title, an empty one reading as null.
    /// </summary>
    public class SPListItem
    {
        private readonly string[] values;

        public SPListItem(SPFieldCollection fields, string[] values)
        {
            Fields = fields;
            this.values = values;
        }

        public SPFieldCollection Fields { get; private set; }

        public object this[string fieldName]
        {
            get
            {
                string value = values[Fields.FindIndex(field => field.Title == fieldName)];
                return value.Length == 0 ? null : value;
            }
        }
    }

    public class SPFieldCollection : List<SPField>
    {
        public SPField GetField(string strName)
        {
            return Find(field => field.Title == strName);
        }
    }

    public class SPField
    {
        public SPField(string title, string typeAsString)
        {
            Title = title;
            TypeAsString = typeAsString;
        }

        public string Title { get; private set; }

        public string TypeAsString { get; private set; }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();
    }

    /// <summary>
    /// The service context of a site: a plain stand-in, as no service applications run here.
    /// </summary>
    public class SPServiceContext
    {
        public static SPServiceContext GetContext(SPSite site)
        {
            return new SPServiceContext();
        }
    }

    public class SPServiceContextScope : IDisposable
    {
        public SPServiceContextScope(SPServiceContext serviceContext)
        {
        }

        public void Dispose()
        {
        }
    }
}
