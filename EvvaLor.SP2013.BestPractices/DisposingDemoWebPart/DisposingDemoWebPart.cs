/*
 * Opens SharePoint site and web objects in several ways and reads the "Documents" list from each,
 * in methods named _Wrong or _OK. CreateChildControls calls them in a fixed sequence. Webs from
 * SPContext or SPControl belong to the request context, while SPSite objects built with new and
 * webs from OpenWeb or AllWebs are created here. The methods differ in which of these objects they
 * pass to Dispose.
 */
using System.ComponentModel;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace EvvaLor.SP2013.BestPractices.DisposingDemoWebPart
{
    [ToolboxItemAttribute(false)]
    public class DisposingDemoWebPart : WebPart
    {
        protected override void CreateChildControls()
        {
            UsingOfContextWeb_Wrong();
            ContextWebWithoutUsing_OK();
            UsingOfControlWeb_Wrong();
            ControlWebWithoutUsing_OK();
            MissingUsingOfSelfCreatedSiteWeb_Wrong();
            MissingUsingOfSelfCreatedSite_Wrong();
            SelfCreatedSiteWebWithUsing_OK();
            MissingDisposeOfAllWebs_Wrong();
            AllWebsDisposal_OK();
            NoRootWebDisposeRequired();
            NoParentWebDisposeRequired();
        }

        private static void UsingOfContextWeb_Wrong()
        {
            // The using disposes the web that SPContext.Current hands out for this request when
            // the block ends.
            using (SPWeb web = SPContext.Current.Web)
            {
                SPList list = web.Lists["Documents"];
            }
        }

        private static void ContextWebWithoutUsing_OK()
        {
            SPWeb web = SPContext.Current.Web;
            SPList list = web.Lists["Documents"];
        }

        private static void UsingOfControlWeb_Wrong()
        {
            // GetContextWeb returns the request's context web, and this using disposes it at block
            // end.
            using (SPWeb web = SPControl.GetContextWeb(HttpContext.Current))
            {
                SPList list = web.Lists["Documents"];
            }
        }

        private static void ControlWebWithoutUsing_OK()
        {
            SPWeb web = SPControl.GetContextWeb(HttpContext.Current);
            SPList list = web.Lists["Documents"];
        }

        private void MissingUsingOfSelfCreatedSiteWeb_Wrong()
        {
            // Neither the SPSite created here nor the web from OpenWeb is disposed before the
            // method returns.
            SPSite site = new SPSite(Page.Request.Url.ToString());
            SPWeb web = site.OpenWeb();
            SPList list = web.Lists["Documents"];
        }

        private void MissingUsingOfSelfCreatedSite_Wrong()
        {
            // Only the web is disposed here; the SPSite built inline has no variable and is never
            // disposed.
            using (SPWeb web = new SPSite(Page.Request.Url.ToString()).OpenWeb())
            {
                SPList list = web.Lists["Documents"];
            }
        }

        private void SelfCreatedSiteWebWithUsing_OK()
        {
            // Stacked using statements dispose the web first and then the site, the reverse of the
            // order they were opened.
            using (SPSite site = new SPSite(Page.Request.Url.ToString()))
            using (SPWeb web = site.OpenWeb())
            {
                SPList list = web.Lists["Documents"];
                // Redirect with one argument ends the response by throwing ThreadAbortException.
                // The using blocks still dispose web and site as the stack unwinds, but the later
                // calls in CreateChildControls do not run.
                Page.Response.Redirect("SomeWhereElse.aspx");
            }
        }

        private void MissingDisposeOfAllWebs_Wrong()
        {
            SPSite site = SPContext.Current.Site;
            // Each step of enumerating AllWebs opens a new SPWeb, and none is disposed in this
            // loop.
            foreach(SPWeb web in site.AllWebs)
            {
                SPList list = web.Lists["Documents"];
            }
        }

        private void AllWebsDisposal_OK()
        {
            SPSite site = SPContext.Current.Site;
            foreach (SPWeb web in site.AllWebs)
            {
                // Disposing the loop variable releases each web before the enumerator opens the
                // next one.
                using (web)
                {
                    SPList list = web.Lists["Documents"];
                }
            }
        }

        private void NoRootWebDisposeRequired()
        {
            using (SPSite site = new SPSite(Page.Request.Url.ToString()))
            {
                // RootWeb is held by the site object, so this method disposes only the site.
                SPWeb web = site.RootWeb;
                SPList list = web.Lists["Documents"];
            }
        }

        private void NoParentWebDisposeRequired()
        {
            using (SPSite site = new SPSite(Page.Request.Url.ToString()))
            using (SPWeb web = site.OpenWeb())
            {
                SPList list = web.Lists["Documents"];
                // ParentWeb gets no using of its own; only site and web are disposed.
                SPWeb listWeb = list.ParentWeb;
            }
        }
    }
}
