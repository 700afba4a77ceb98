// Stand-in for the SharePoint server object model: one site's lists and items kept in files under SP_STORE.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        internal readonly string Folder, ServerRelativeUrl;
        private readonly SPUserToken userToken;
        private SPWeb rootWeb;

        public SPSite(string requestUrl) : this(requestUrl, null)
        {
        }

        public SPSite(string requestUrl, SPUserToken userToken)
        {
            this.userToken = userToken;
            // The host name is ignored: /sites/<name>/... opens the site <name>, any other path the root site.
            string[] path = new Uri(requestUrl).AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string store = Environment.GetEnvironmentVariable("SP_STORE") ?? Path.Combine(Path.GetTempPath(), "sp_store");
            ServerRelativeUrl = path.Length > 1 && path[0] == "sites" ? "/sites/" + path[1] : "/";
            Folder = Path.Combine(store, ServerRelativeUrl == "/" ? "root" : "sites_" + path[1]);
            if (!Directory.Exists(Folder))
            {
                Directory.CreateDirectory(Folder);
                var assembly = typeof(SPSite).Assembly;
                foreach (string name in assembly.GetManifestResourceNames())
                {
                    using (Stream seed = assembly.GetManifestResourceStream(name))
                    using (Stream file = File.Create(Path.Combine(Folder, name)))
                    {
                        seed.CopyTo(file);
                    }
                }
            }
        }

        public SPWeb RootWeb => rootWeb ?? (rootWeb = OpenWeb());
        /// <summary>
        /// Gives one freshly opened web for the site; the real property lists every web in the site
        /// collection, subsites included.
        /// </summary>
        public SPWeb[] AllWebs => new[] { OpenWeb() };
        internal string LoginName => userToken == null ? Environment.UserName : Encoding.UTF8.GetString(userToken.BinaryToken);

        public SPWeb OpenWeb()
        {
            return new SPWeb(this);
        }

        /// <summary>
        /// Releases nothing; the real SPSite frees unmanaged resources here, which is why
        /// SharePoint code disposes each site and web it opens.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SPWeb : IDisposable
    {
        internal SPWeb(SPSite site)
        {
            Site = site;
            Lists = new SPListCollection(this);
        }

        public SPSite Site { get; }
        public SPListCollection Lists { get; }
        public bool AllowUnsafeUpdates { get; set; }
        public string ServerRelativeUrl => Site.ServerRelativeUrl;
        public SPUser CurrentUser => new SPUser(Site.LoginName);

        // A list's URL is given at its creation and stays when its title changes.
        public SPList GetList(string strUrl)
        {
            return Lists.Find(l => ServerRelativeUrl.TrimEnd('/') + "/" + l.Url == strUrl) ?? throw new FileNotFoundException("List '" + strUrl + "' does not exist.");
        }

        internal void CheckUpdate()
        {
            HttpContext http = HttpContext.Current;
            if (http != null && http.Request.HttpMethod == "GET" && !AllowUnsafeUpdates)
            {
                throw new SPException("An update on a GET request needs AllowUnsafeUpdates on the web.");
            }
        }

        public void Dispose()
        {
        }
    }

    public class SPListCollection
    {
        private readonly SPWeb web;
        private readonly List<SPList> lists = new List<SPList>();

        internal SPListCollection(SPWeb web)
        {
            this.web = web;
            foreach (string line in File.ReadAllLines(Index))
            {
                string[] parts = line.Split('\t');
                lists.Add(new SPList(web, lists.Count, parts[0], parts[1], parts[2]));
            }
        }

        private string Index => Path.Combine(web.Site.Folder, "lists.txt");

        public SPList this[string title] =>
            Find(l => l.Title == title) ?? throw new ArgumentException("List '" + title + "' does not exist.");

        internal SPList Find(Predicate<SPList> match) => lists.Find(match);

        public SPList Add(string title, int templateType)
        {
            SPList list = new SPList(web, lists.Count, title, templateType.ToString(), "Lists/" + title);
            lists.Add(list);
            Save();
            return list;
        }

        internal void Save()
        {
            File.WriteAllLines(Index, lists.Select(l => l.Title + "\t" + l.Template + "\t" + l.Url));
        }
    }

    public class SPList
    {
        private readonly string file;
        private SortedDictionary<int, Dictionary<string, object>> rows;
        private int lastId;

        internal SPList(SPWeb web, int number, string title, string template, string url)
        {
            Url = url;
            ParentWeb = web;
            Title = title;
            Template = template;
            file = Path.Combine(web.Site.Folder, number + ".txt");
        }

        internal string Template { get; }
        internal string Url { get; }
        public SPWeb ParentWeb { get; }
        public string Title { get; set; }
        public SPView DefaultView => new SPView();
        public SPListItemCollection Items => GetItems(new SPQuery());

        // Each line of the file is an item's ID and fields; a later line for the same ID is its update.
        private SortedDictionary<int, Dictionary<string, object>> Rows
        {
            get
            {
                if (rows == null)
                {
                    rows = new SortedDictionary<int, Dictionary<string, object>>();
                    foreach (string line in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
                    {
                        string[] parts = line.Split('\t');
                        int id = int.Parse(parts[0]);
                        lastId = Math.Max(lastId, id);
                        // Every value is read back as a string, whatever type was saved; the real
                        // object model returns typed values such as integers and dates.
                        rows[id] = parts.Skip(1).Select(p => p.Split(new[] { '=' }, 2))
                            .ToDictionary(p => p[0], p => (object)Uri.UnescapeDataString(p[1]));
                    }
                }
                return rows;
            }
        }

        public void Update()
        {
            ParentWeb.CheckUpdate();
            ParentWeb.Lists.Save();
        }

        public SPListItem AddItem()
        {
            return new SPListItem(this, 0, new Dictionary<string, object>());
        }

        public SPListItem GetItemById(int id)
        {
            if (!Rows.TryGetValue(id, out var fields))
            {
                throw new ArgumentException("Item " + id + " does not exist in list '" + Title + "'.");
            }
            return new SPListItem(this, id, new Dictionary<string, object>(fields));
        }

        public SPListItemCollection GetItems(SPQuery query)
        {
            int after = query.ListItemCollectionPosition?.LastId ?? 0;
            var filter = query.Filter();
            var shows = query.Shows();
            var found = Rows.Where(r => r.Key > after && filter(r.Value)).ToList();
            var page = query.RowLimit > 0 ? found.Take((int)query.RowLimit).ToList() : found;
            var items = new SPListItemCollection();
            items.Items.AddRange(page.Select(r => new SPListItem(this, r.Key, r.Value.Where(f => shows(f.Key)).ToDictionary(f => f.Key, f => f.Value))));
            if (page.Count < found.Count)
            {
                items.ListItemCollectionPosition = new SPListItemCollectionPosition { LastId = page.Last().Key };
            }
            return items;
        }

        internal void Save(SPListItem item)
        {
            ParentWeb.CheckUpdate();
            var stored = Rows;
            if (item.ID == 0)
            {
                item.ID = ++lastId;
            }
            stored[item.ID] = new Dictionary<string, object>(item.Fields);
            string line = item.ID + string.Concat(item.Fields.Select(f => "\t" + f.Key + "=" + Convert.ToString(f.Value)
                .Replace("%", "%25").Replace("\t", "%09").Replace("\r", "%0D").Replace("\n", "%0A")));
            File.AppendAllText(file, line + "\n");
        }
    }

    public class SPListItem
    {
        private readonly SPList list;
        internal readonly Dictionary<string, object> Fields;

        internal SPListItem(SPList list, int id, Dictionary<string, object> fields)
        {
            this.list = list;
            ID = id;
            Fields = fields;
        }

        public int ID { get; internal set; }
        public string Title => this["Title"] as string;

        public object this[string fieldName]
        {
            // A name that is no field of the list gives null here; the real indexer throws
            // ArgumentException for it.
            get { return Fields.TryGetValue(fieldName, out var value) ? value : null; }
            set { Fields[fieldName] = value; }
        }

        public void Update()
        {
            list.Save(this);
        }
    }

    public class SPListItemCollection : IEnumerable
    {
        internal readonly List<SPListItem> Items = new List<SPListItem>();
        public int Count => Items.Count;
        public SPListItem this[int index] => Items[index];
        public SPListItemCollectionPosition ListItemCollectionPosition { get; internal set; }

        public IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }

    public class SPListItemCollectionPosition
    {
        internal int LastId;
    }

    public enum SPQueryThrottleOption
    {
        Default,
        Strict,
        Override
    }

    public class SPView
    {
    }

    public class SPQuery
    {
        public SPQuery()
        {
        }

        /// <summary>
        /// The view is ignored; the real constructor copies the view's query, fields and row limit
        /// into the new query.
        /// </summary>
        public SPQuery(SPView view)
        {
        }

        public string Query { get; set; }
        public string ViewFields { get; set; }
        public bool ViewFieldsOnly { get; set; }
        public uint RowLimit { get; set; }
        public SPListItemCollectionPosition ListItemCollectionPosition { get; set; }
        /// <summary>
        /// Never read, and no query is throttled; real SharePoint throws SPQueryThrottledException
        /// when a query would scan more items than the list view threshold.
        /// </summary>
        public SPQueryThrottleOption QueryThrottleMode { get; set; }

        // The CAML of the files: an optional Where holding one BeginsWith on a text field, read once per query.
        internal Func<Dictionary<string, object>, bool> Filter()
        {
            XElement where = string.IsNullOrEmpty(Query) ? null : XElement.Parse("<Query>" + Query + "</Query>").Element("Where");
            if (where == null)
            {
                return fields => true;
            }
            // Any other operator, And and Or included, throws here, while real CAML also supports
            // Eq, Contains, comparisons and nested And/Or conditions.
            XElement condition = where.Elements().Single();
            if (condition.Name != "BeginsWith")
            {
                throw new SPException("Unsupported CAML: " + condition.Name);
            }
            string name = condition.Element("FieldRef").Attribute("Name").Value, prefix = condition.Element("Value").Value;
            return fields => fields.TryGetValue(name, out var value) && Convert.ToString(value).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        internal Func<string, bool> Shows()
        {
            var names = Regex.Matches(ViewFields ?? "", "Name=[\"'](\\w+)").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            return name => !ViewFieldsOnly || names.Contains(name);
        }
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message)
        {
        }
    }

    public class SPUser
    {
        private readonly string loginName;

        internal SPUser(string loginName)
        {
            this.loginName = loginName;
        }

        public SPUserToken UserToken => new SPUserToken(Encoding.UTF8.GetBytes(loginName));
    }

    public class SPUserToken
    {
        public SPUserToken(byte[] token)
        {
            BinaryToken = token;
        }

        public byte[] BinaryToken { get; }
    }

    public class SPContext
    {
        private SPContext(string url)
        {
            Site = new SPSite(url);
            Web = Site.OpenWeb();
        }

        /// <summary>
        /// Outside a request HttpContext.Current is null and For fails with NullReferenceException;
        /// the real SPContext.Current gives null there.
        /// </summary>
        public static SPContext Current => For(HttpContext.Current);
        public SPSite Site { get; }
        public SPWeb Web { get; }

        // One context per HTTP request, opened from the request's URL.
        internal static SPContext For(HttpContext http)
        {
            return (SPContext)(http.Items[typeof(SPContext)] ?? (http.Items[typeof(SPContext)] = new SPContext(http.Request.Url.ToString())));
        }
    }
}
