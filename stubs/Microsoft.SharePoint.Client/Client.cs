// Replacement for the SharePoint client object model: ClientContext queues requests and ExecuteQuery carries them out on the stand-in server object model.
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public enum ListTemplateType
    {
        /// <summary>
        /// Only Contacts is defined; the real enumeration has a member for each built-in list
        /// template, GenericList and DocumentLibrary among them.
        /// </summary>
        Contacts = 105
    }

    public class ClientContext
    {
        private readonly string url;
        private SPWeb web;

        public ClientContext(string webFullUrl)
        {
            url = webFullUrl;
            Web = new Web(this);
        }

        public Web Web { get; }
        internal List<Action> Requests { get; set; } = new List<Action>();
        internal SPWeb ServerWeb => web ?? (web = new SPSite(url).OpenWeb());

        public void Load<T>(T clientObject) where T : ClientObject
        {
            Requests.Add(clientObject.Resolve);
        }

        public void ExecuteQuery()
        {
            List<Action> requests = Requests;
            Requests = new List<Action>();
            requests.ForEach(r => r());
        }
    }

    public abstract class ClientObject
    {
        internal abstract void Resolve();
    }

    public class Web
    {
        internal Web(ClientContext context)
        {
            Lists = new ListCollection(context);
        }

        public ListCollection Lists { get; }
    }

    public class ListCollection
    {
        private readonly ClientContext context;

        internal ListCollection(ClientContext context)
        {
            this.context = context;
        }

        public List GetByTitle(string title)
        {
            // The title is looked up only at ExecuteQuery. A missing list surfaces there as the
            // ArgumentException from SPListCollection's indexer, where the real client object
            // model throws ServerException.
            List list = new List(context, () => context.ServerWeb.Lists[title]);
            context.Requests.Add(list.Resolve);
            return list;
        }

        public List Add(ListCreationInformation parameters)
        {
            List list = new List(context, () => context.ServerWeb.Lists.Add(parameters.Title, parameters.TemplateType));
            context.Requests.Add(list.Resolve);
            return list;
        }
    }

    public class ListCreationInformation
    {
        public string Title { get; set; }
        public int TemplateType { get; set; }
    }

    public class List : ClientObject
    {
        private readonly ClientContext context;
        private readonly Func<SPList> path;

        internal List(ClientContext context, Func<SPList> path)
        {
            this.context = context;
            this.path = path;
        }

        internal SPList Server { get; private set; }

        // Queued by GetByTitle or Add, then again by Load: the list is looked up or created once.
        internal override void Resolve()
        {
            if (Server == null)
            {
                Server = path();
            }
        }

        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            // The creation information is ignored; the real one can place the new item in a folder
            // through FolderUrl.
            return new ListItem(context, this);
        }
    }

    public class ListItemCreationInformation
    {
    }

    public class ListItem
    {
        private readonly ClientContext context;
        private readonly List list;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal ListItem(ClientContext context, List list)
        {
            this.context = context;
            this.list = list;
        }

        public object this[string fieldName]
        {
            get { return values[fieldName]; }
            set { values[fieldName] = value; }
        }

        public void Update()
        {
            context.Requests.Add(() =>
            {
                SPListItem item = list.Server.AddItem();
                foreach (var value in values)
                {
                    item[value.Key] = value.Value;
                }
                item.Update();
            });
        }
    }

    // The try block's requests run; the catch block's only when one of them fails; the finally block's always.
    public class ExceptionHandlingScope
    {
        private readonly ClientContext context;
        private readonly List<Action> tryRequests = new List<Action>();
        private readonly List<Action> catchRequests = new List<Action>();
        private readonly List<Action> finallyRequests = new List<Action>();

        public ExceptionHandlingScope(ClientContext context)
        {
            this.context = context;
        }

        public IDisposable StartScope()
        {
            context.Requests.Add(Run);
            return new Block(() => { });
        }

        public IDisposable StartTry()
        {
            return Start(tryRequests);
        }

        public IDisposable StartCatch()
        {
            return Start(catchRequests);
        }

        public IDisposable StartFinally()
        {
            return Start(finallyRequests);
        }

        private IDisposable Start(List<Action> requests)
        {
            List<Action> outer = context.Requests;
            context.Requests = requests;
            return new Block(() => context.Requests = outer);
        }

        private void Run()
        {
            try
            {
                tryRequests.ForEach(r => r());
            }
            catch (Exception)
            {
                // The failure is swallowed without being recorded; the real scope reports it
                // afterwards through HasException and ErrorMessage.
                catchRequests.ForEach(r => r());
            }
            finally
            {
                finallyRequests.ForEach(r => r());
            }
        }

        private class Block : IDisposable
        {
            private readonly Action end;

            public Block(Action end)
            {
                this.end = end;
            }

            public void Dispose()
            {
                end();
            }
        }
    }
}
