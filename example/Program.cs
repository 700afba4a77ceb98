// Example host: does SharePoint's part for one request, a web part on a page of /sites/SolutionsCoding under ASP.NET.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;

namespace Example
{
    /// <summary>
    /// Renders a web part outside SharePoint by hosting ASP.NET in this process and running
    /// Part.aspx once, or twice when a postback is asked for. Main copies its assemblies into bin
    /// so the new application domain can load them, then asks a Host created in that domain to
    /// process each request. Host hands a Request to the runtime and blocks until the request
    /// signals its end. Request turns a non-null form string into a urlencoded POST body and
    /// records the status code and Location header. PartPage builds the named part and moves its
    /// child controls into a server form.
    /// </summary>
    public class Program
    {
        // Example.exe <web part> [<text of the button to click>]
        private static void Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string bin = Directory.CreateDirectory(Path.Combine(folder, "bin")).FullName;
            // The overwrite flag is true, so each run replaces copies left by earlier runs.
            foreach (string file in Directory.GetFiles(folder, "*.dll").Concat(Directory.GetFiles(folder, "*.exe")))
            {
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)), true);
            }
            Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/sites/SolutionsCoding", folder);
            string query = "part=" + args[0];
            string response = host.Process(query, null);
            if (args.Length > 1)
            {
                // Each hidden value is HTML-decoded from the markup and then URL-encoded; for
                // example, a value shown as a&amp;b is posted as a%26b.
                var fields = Regex.Matches(response, "<input type=\"hidden\" name=\"(\\w+)\"[^>]* value=\"([^\"]*)\"").Cast<Match>()
                    .Select(m => m.Groups[1].Value + "=" + HttpUtility.UrlEncode(HttpUtility.HtmlDecode(m.Groups[2].Value)));
                // If no input has that value, the group is empty and the post ends with just =text
                // for the button.
                string button = Regex.Match(response, "name=\"([^\"]+)\" value=\"" + Regex.Escape(args[1]) + "\"").Groups[1].Value;
                response = host.Process(query, string.Join("&", fields) + "&" + HttpUtility.UrlEncode(button) + "=" + HttpUtility.UrlEncode(args[1]));
            }
            Console.WriteLine(response);
        }
    }

    /// <summary>
    /// Calls from Main cross into the hosted application domain, which is why Host derives from
    /// MarshalByRefObject.
    /// </summary>
    public class Host : MarshalByRefObject
    {
        public string Process(string query, string form)
        {
            StringWriter output = new StringWriter();
            Request request = new Request(query, form, output);
            HttpRuntime.ProcessRequest(request);
            // Waiting on Done keeps the output from being read before EndOfRequest.
            request.Done.WaitOne();
            return "Status: " + request.Status + (request.Location == null ? "" : "\nLocation: " + request.Location) + "\n" + output;
        }
    }

    public class Request : SimpleWorkerRequest
    {
        private readonly byte[] body;
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public int Status;
        public string Location;

        public Request(string query, string form, TextWriter output) : base("Part.aspx", query, output)
        {
            // A null form means GET; an empty string still means POST, with a zero-length body.
            body = form == null ? null : Encoding.UTF8.GetBytes(form);
        }

        public override string GetHttpVerbName() => body == null ? "GET" : "POST";
        public override byte[] GetPreloadedEntityBody() => body;
        public override bool IsEntireEntityBodyIsPreloaded() => true;
        public override void SendStatus(int statusCode, string statusDescription) => Status = statusCode;
        public override void EndOfRequest() => Done.Set();

        public override string GetKnownRequestHeader(int index)
        {
            if (body == null)
            {
                return null;
            }
            // Content type and length are supplied only for POST, so the runtime parses the body
            // as form fields.
            return index == HeaderContentType ? "application/x-www-form-urlencoded" : index == HeaderContentLength ? body.Length.ToString() : null;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            if (index == HeaderLocation)
            {
                Location = value;
            }
        }
    }

    // The page SharePoint would give the part: the part's children go into the server form; the part itself is not rendered.
    public class PartPage : WebPartPage
    {
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            HtmlForm form = new HtmlForm();
            Controls.Add(form);
            string name = Request.QueryString["part"];
            // The part name is used twice, so "Hello" resolves to
            // EvvaLor.SP2013.BestPractices.Hello.Hello; an unknown name throws.
            WebPart part = (WebPart)Activator.CreateInstance(Type.GetType("EvvaLor.SP2013.BestPractices." + name + "." + name + ", EvvaLor.SP2013.BestPractices", true));
            part.Page = this;
            // The result is unused; the call forces the part to create its child controls.
            part.FindControl("children");
            // The children are copied to a list first, because adding one to the form removes it
            // from part.Controls.
            foreach (Control child in part.Controls.Cast<Control>().ToList())
            {
                form.Controls.Add(child);
            }
        }
    }
}
