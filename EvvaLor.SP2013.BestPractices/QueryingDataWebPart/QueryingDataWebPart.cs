/*
 * Builds two time labels, three buttons and a grid, and each button copies items of the current
 * web's "Sample Contacts" list into ID/Title rows bound to the grid. The handlers differ only in
 * how they fetch items: a CAML query with a Company filter and two view fields, a foreach over
 * list.Items, or an indexed loop over list.Items. Each handler writes the time to startTime before
 * fetching and to endTime after binding, so the labels bracket the work. The buttons must be
 * recreated in CreateChildControls on postback, or their Click handlers are not attached when
 * events fire.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;

namespace EvvaLor.SP2013.BestPractices.QueryingDataWebPart
{
    /// <summary>
    /// Row shape for the grid, which generates one column for each public property, here ID and
    /// Title.
    /// </summary>
    class ItemView
    {
        public int ID { get; set; }
        public string Title { get; set; }
    }

    [ToolboxItemAttribute(false)]
    public class QueryingDataWebPart : WebPart
    {
        private Button queryListItemsWrong;
        private Button queryListItemsVeryWrong;
        private Button queryListItemsCAML;
        private GridView gridResult;
        private Label startTime;
        private Label endTime;

        protected override void CreateChildControls()
        {
            Controls.Add(new LiteralControl("<div>"));
            startTime = new Label();
            Controls.Add(startTime);
            Controls.Add(new LiteralControl("&nbsp;=>&nbsp;"));
            endTime = new Label();
            Controls.Add(endTime);
            Controls.Add(new LiteralControl("</div>"));

            Controls.Add(new LiteralControl("<div>"));

            queryListItemsWrong = new Button();
            queryListItemsWrong.Text = "Query List Items - the wrong way!";
            queryListItemsWrong.Click += new EventHandler(queryListItemsWrong_Click);
            Controls.Add(queryListItemsWrong);

            queryListItemsVeryWrong = new Button();
            queryListItemsVeryWrong.Text = "Query List Item - really bad!";
            queryListItemsVeryWrong.Click += new EventHandler(queryListItemsVeryWrong_Click);
            Controls.Add(queryListItemsVeryWrong);

            queryListItemsCAML = new Button();
            queryListItemsCAML.Text = "Query List Items - CAML";
            queryListItemsCAML.Click += new EventHandler(queryListItemsCAML_Click);
            Controls.Add(queryListItemsCAML);

            Controls.Add(new LiteralControl("</div>"));

            gridResult = new GridView();
            Controls.Add(gridResult);
        }

        private void queryListItemsCAML_Click(object sender, EventArgs e)
        {
            startTime.Text = DateTime.Now.ToLongTimeString();

            SPWeb web = SPContext.Current.Web;
            SPList list = web.Lists["Sample Contacts"];
            // Seeded from the default view; ViewFields and Query below then replace that view's
            // field list and filter.
            SPQuery query = new SPQuery(list.DefaultView);
            query.ViewFields = "<FieldRef Name='ID' /><FieldRef Name='Title' />";
            // BeginsWith keeps items whose Company starts with "Company 00": "Company 001"
            // matches, "Company 010" does not.
            query.Query = "<Where><BeginsWith><FieldRef Name='Company' /><Value Type='Text'>Company 00</Value></BeginsWith></Where>";
            SPListItemCollection items = list.GetItems(query);
            List<ItemView> ret = new List<ItemView>();
            foreach (SPListItem item in items)
            {
                ret.Add(new ItemView() { ID = item.ID, Title = item.Title });
            }
            // The grid reads DataSource only on DataBind, so both lines are needed for rows to
            // appear.
            gridResult.DataSource = ret;
            gridResult.DataBind();
            endTime.Text = DateTime.Now.ToLongTimeString();
        }

        private void queryListItemsWrong_Click(object sender, EventArgs e)
        {
            startTime.Text = DateTime.Now.ToLongTimeString();

            SPWeb web = SPContext.Current.Web;
            SPList list = web.Lists["Sample Contacts"];

            List<ItemView> ret = new List<ItemView>();
            // list.Items fetches every item with all of its fields and no filter, even though only
            // ID and Title are copied.
            foreach (SPListItem item in list.Items)
            {
                ret.Add(new ItemView() { ID = item.ID, Title = item.Title });
            }
            gridResult.DataSource = ret;
            gridResult.DataBind();
            endTime.Text = DateTime.Now.ToLongTimeString();
        }

        private void queryListItemsVeryWrong_Click(object sender, EventArgs e)
        {
            startTime.Text = DateTime.Now.ToLongTimeString();

            SPWeb web = SPContext.Current.Web;
            SPList list = web.Lists["Sample Contacts"];

            List<ItemView> ret = new List<ItemView>();
            // Each access to list.Items builds a new collection, so the loop condition and the
            // indexer query the list again on every pass. For 1,000 items that is 2,001 fetches:
            // 1,001 from the condition and 1,000 from the indexer.
            for (int i = 0;i< list.Items.Count;i++)
            {
                SPListItem item = list.Items[i];
                ret.Add(new ItemView() { ID = item.ID, Title = item.Title });
            }
            gridResult.DataSource = ret;
            gridResult.DataBind();
            endTime.Text = DateTime.Now.ToLongTimeString();
        }
    }
}
