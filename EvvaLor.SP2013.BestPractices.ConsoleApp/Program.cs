/*
 * Main runs three demos in a fixed order, each inserting one "CUSTOMER01" order. The first commits
 * the insert through a TransactionScope. The second wraps the insert and an edit to SharePoint
 * list item 1 in a DbContextTransaction. The third wraps the same pair in a TransactionScope. The
 * other methods show SharePoint server object model techniques: paged CAML queries, writing to the
 * trace log, a monitored scope, a throttle-override query, and reopening a site with a captured
 * user token. Every SPSite and SPWeb is opened in nested using blocks, so the web is disposed
 * before its site.
 */
using System;
using System.Transactions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Data.Entity;

namespace EvvaLor.SP2013.BestPractices.ConsoleApp
{
    class Program
    {
        private static void Main(string[] args)
        {
            // Each demo calls CreateIfNotExists, so whichever runs first creates the database and
            // later calls leave it as is.
            ShowEFTransactionScope();
            PolyglotSystem();
            PolyglotSystemTxScope();
        }

        private static void QueryListWithPaging()
        {
            using (SPSite site = new SPSite("http://dev.intranet.example/sites/SolutionsCoding/"))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPList list = web.Lists["Sample Contacts"];

                    SPQuery query = new SPQuery();
                    query.ViewFields = "<FieldRef Name=\"Title\" /><FieldRef Name=\"FirstName\" /><FieldRef Name=\"Email\" />";
                    // Limits the returned fields to the three named in ViewFields, which are the
                    // only fields read below.
                    query.ViewFieldsOnly = true;
                    query.Query = "<Where><BeginsWith><FieldRef Name=\"Company\" /><Value Type=\"Text\">Company 00</Value></BeginsWith></Where>";
                    // RowLimit is the page size: 25 matching items come back as pages 1, 2 and 3
                    // holding 10, 10 and 5 items.
                    query.RowLimit = 10;

                    int page = 1;
                    // The item counter runs across pages and is not reset, so it numbers items 1
                    // to 25 in that example.
                    int countItem = 1;

                    do
                    {
                        Console.WriteLine("Current Page: {0}", page);
                        SPListItemCollection listItemCollection = list.GetItems(query);

                        foreach (SPListItem item in listItemCollection)
                        {
                            Console.WriteLine("{0} - {1} {2} - {3}",
                                countItem,
                                item["FirstName"],
                                item["Title"],
                                item["Email"]);
                            countItem++;
                        }

                        // The position returned with each page tells the next GetItems where to
                        // resume, and it is null after the last page, which ends the loop.
                        query.ListItemCollectionPosition = listItemCollection.ListItemCollectionPosition;
                        page++;

                    } while (query.ListItemCollectionPosition != null);
                }
            }
        }

        private static void ErrorLoggingSample()
        {
            try
            {
                using (SPSite site = new SPSite("http://dev.intranet.example/sites/SolutionsCoding/"))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        // The exception is thrown inside the using blocks, so the web and site are
                        // disposed before the catch block runs.
                        throw new SPException("Sample Exception");
                    }
                }
            }
            catch (SPException ex)
            {
                SPDiagnosticsService diagnosticsService = SPDiagnosticsService.Local;
                // Trace id 0 and a category built on the spot. The message is the output text, and
                // the stack trace is passed as the trailing data argument.
                diagnosticsService.WriteTrace(0,
                    new SPDiagnosticsCategory("My Category", TraceSeverity.Unexpected, EventSeverity.Error),
                    TraceSeverity.Unexpected,
                    ex.Message, ex.StackTrace);
            }
        }

        private static void ErrorLoggingSampleWithMonitoredScope()
        {
            // The scope measures the whole call under the name "ErrorLoggingSample". That method
            // catches its own SPException, so nothing escapes the scope.
            using (SPMonitoredScope scope = new SPMonitoredScope("ErrorLoggingSample", TraceSeverity.Monitorable))
            {
                ErrorLoggingSample();

                if (scope.IsDeveloperDashboardEnabled)
                {
                }
            }
        }

        private static void ShowEFTransactionScope()
        {
            OrderContext context = new OrderContext();

            context.Database.CreateIfNotExists();

            using (var scope = new TransactionScope())
            {
                context.Orders.Add(new Order { CustomerID = "CUSTOMER01", OrderDate = DateTime.Now });
                context.SaveChanges();                
                // Complete must run before the scope is disposed, otherwise disposal rolls the
                // insert back.
                scope.Complete();
            }
        }

        private static void PolyglotSystem()
        {
            OrderContext context = new OrderContext();

            context.Database.CreateIfNotExists();         

            // This transaction belongs to the context's database connection. The list item update
            // below goes through SharePoint's own API, not this connection.
            DbContextTransaction dbContextTransaction = context.Database.BeginTransaction();

            try
            {
                context.Orders.Add(new Order { CustomerID = "CUSTOMER01", OrderDate = DateTime.Now });
                context.SaveChanges();

                using (SPSite site = new SPSite("http://dev.intranet.example/sites/SolutionsCoding/"))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPList contactList = web.Lists["Sample Contacts"];
                        SPListItem contactItem = contactList.GetItemById(1);

                        // Appends text on every run, so a title "Smith" becomes "Smith - changed",
                        // then "Smith - changed - changed".
                        contactItem["Title"] = contactItem["Title"] + " - changed";
                        contactItem.Update();
                    }
                }

                // Commit is reached only after the list update succeeds. A missing list or item,
                // or any other exception, goes to the catch block, which rolls back the order
                // insert.
                dbContextTransaction.Commit();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                dbContextTransaction.Rollback();
            }
            finally
            {
                // Runs after either commit or rollback, releasing the transaction before its
                // context.
                dbContextTransaction.Dispose();
                context.Dispose();
            }
        }

        private static void PolyglotSystemTxScope()
        {
            OrderContext context = new OrderContext();

            context.Database.CreateIfNotExists();
            
            try
            {
                // SaveChanges inside the ambient scope enlists the database connection. If an
                // exception skips Complete, disposing the scope rolls the insert back and the
                // catch block prints the message.
                using (TransactionScope transactionScope = new TransactionScope())
                {
                    context.Orders.Add(new Order { CustomerID = "CUSTOMER01", OrderDate = DateTime.Now });
                    context.SaveChanges();

                    using (SPSite site = new SPSite("http://dev.intranet.example/sites/SolutionsCoding/"))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            SPList contactList = web.Lists["Sample Contacts"];
                            SPListItem contactItem = contactList.GetItemById(1);

                            contactItem["Title"] = contactItem["Title"] + " - changed";
                            contactItem.Update();
                        }
                    }

                    transactionScope.Complete();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        private static void ThrottlingOvveride()
        {
            using (SPSite site = new SPSite("http://dev.intranet.example/sites/SolutionsCoding/"))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPList list = web.Lists["Large List of Contacts"];

                    SPQuery query = new SPQuery();
                    query.ViewFields = "<FieldRef Name='ID' /><FieldRef Name='Title' />";
                    query.ViewFieldsOnly = true;
                    // Asks SharePoint to apply the override throttle limits instead of the normal
                    // list view threshold. With no Where clause, the query reads every item of the
                    // large list.
                    query.QueryThrottleMode = SPQueryThrottleOption.Override;

                    SPListItemCollection items = list.GetItems(query);

                    foreach (SPListItem item in items)
                    {
                        Console.WriteLine("ID: {0} - Last Name: {1}", item.ID, item.Title);
                    }
                }
            }
        }

        private static void CreateSiteImpersonatingSpecificUser()
        {
            SPUserToken siteUserToken = null;

            using (SPSite site = new SPSite("http://dev.intranet.example/sites/SolutionsCoding/"))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // Captures the token of the user running the first site connection, for use
                    // after both objects are disposed.
                    siteUserToken = web.CurrentUser.UserToken;
                }
            }

            Console.WriteLine(Convert.ToBase64String(siteUserToken.BinaryToken));

            // Opening the site with the captured token makes the query below run with that user's
            // permissions.
            using (SPSite site = new SPSite("http://dev.intranet.example/sites/SolutionsCoding/", siteUserToken))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPList list = web.Lists["Sample Contacts"];
                    SPQuery query = new SPQuery();
                    query.ViewFields = "<FieldRef Name='ID' /><FieldRef Name='Title' />";

                    // No Query is set, so every item in the list is returned.
                    SPListItemCollection items = list.GetItems(query);

                    foreach (SPListItem item in items)
                    {
                        Console.WriteLine("ID: {0} - Last Name: {1}", item.ID, item.Title);
                    }
                }
            }
        }
    }

}
