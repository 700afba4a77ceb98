/*
 * Fills a SharePoint list with numbered contact items through the client object model. It gets the
 * list by title or creates it as a Contacts list, then queues new items and sends them to the
 * server in batches of ten.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvaLor.SP2013.BestPractices.Feeder
{
    class Program
    {
        static void Main(string[] args)
        {
            PopulateList("Large List of Contacts", 12000);
        }

        private static void PopulateList(string title, int itemsCount)
        {
            // SharePoint context
            ClientContext context = new ClientContext("http://dev.contoso.example/sites/SolutionsCoding/");
     
            // create target list, if not exists
            Web web = context.Web;
            List oList = null;
            // The try, catch and finally run on the server within the single ExecuteQuery below,
            // so a missing list is created without a separate round trip.
            var scope = new ExceptionHandlingScope(context);
            using (scope.StartScope())
            {
                using (scope.StartTry())
                {
                    oList = web.Lists.GetByTitle(title);
                }
                using (scope.StartCatch())
                {
                    ListCreationInformation ci = new ListCreationInformation();
                    ci.Title = title;
                    ci.TemplateType = (int)ListTemplateType.Contacts;
                    oList = web.Lists.Add(ci);
                }
                using (scope.StartFinally())
                {
                    // Reading the list again gives oList the same list whether it existed or was
                    // just created.
                    oList = web.Lists.GetByTitle(title);
                }
            }
            context.Load(oList);
            context.ExecuteQuery();
     
            if (oList != null)
            {
                // add items
                foreach (var i in Enumerable.Range(1, itemsCount))
                {
                    ListItem oItem = oList.AddItem(new ListItemCreationInformation());
                    // The 0000 format pads to four digits: item 7 gets "Last Name 0007", while
                    // 12000 keeps five digits.
                    oItem["Title"] = $"Last Name {i:0000}";
                    oItem["FirstName"] = $"First Name {i:0000}";
                    oItem["Email"] = $"contact-{i:0000}@email.com";
                    oItem["Company"] = $"Company {i:0000}";
                    oItem.Update();
                    if (i%10 == 0) context.ExecuteQuery(); // batches of 10
                }
            }
     
            // Sends items queued since the last multiple of ten; with 12000 items nothing remains.
            context.ExecuteQuery(); // last batch
        }
    }
}
