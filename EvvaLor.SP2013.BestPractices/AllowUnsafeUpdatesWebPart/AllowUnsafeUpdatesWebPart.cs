/*
 * Appends "changed" to the title of the web's "Sample Contacts" list each time the part builds its
 * child controls. The web's AllowUnsafeUpdates flag is raised only around that write.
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

namespace EvvaLor.SP2013.BestPractices.AllowUnsafeUpdatesWebPart
{
    [ToolboxItemAttribute(false)]
    public class AllowUnsafeUpdatesWebPart : WebPart
    {
        protected override void CreateChildControls()
        {
            SPWeb web = SPContext.Current.Web;
            try
            {
                web.AllowUnsafeUpdates = true;
                SPList list = web.GetList(web.ServerRelativeUrl + "/Lists/Sample Contacts");
                list.Title += "changed";
                list.Update();
            }
            finally
            {
                // The finally resets the flag even when GetList or Update throws, so the context
                // web does not keep it raised after this method.
                web.AllowUnsafeUpdates = false;
            }
        }
    }
}
