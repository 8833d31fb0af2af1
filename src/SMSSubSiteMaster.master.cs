/*
 * Serves as the master page for the SMS sub-site. On each request it checks that a college is in
 * session, then shows the college name or its common name, the user's theme colour, and the
 * signed-in staff member's or user's details. It then writes a fixed set of SMS menu rights into
 * Security_Rights_Details and builds the Master, Operation, Reports and Chart menus from the
 * rights granted to the user's group or user code. Page_Load sets grouporusercode and clg_color
 * first; the rights query reads the first, and the header style and the injected stylesheet read
 * the second. A logout handler ends the session.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using DravanoDataAccess;
using System.Data.SqlClient;
using System.Text;

public partial class SMSSubSiteMaster : System.Web.UI.MasterPage
{
    /// <summary>
    /// Data-access helper shared by every method here for reads and writes.
    /// </summary>
    DAccess2 da = new DAccess2();
    string sql = string.Empty;
    /// <summary>
    /// A SQL condition built at the start of Page_Load and placed inside both rights subqueries,
    /// e.g. " group_code=12" or " user_code=7".
    /// </summary>
    string grouporusercode = string.Empty;
    protected void Page_Load(object sender, EventArgs e)
    {
        // Response.Redirect(url) ends the response, so the rest of Page_Load does not run when no
        // college is in session.
        if (Session["collegecode"] == null)
        {
            Response.Redirect("~/Default.aspx");
        }
        string groupcode = Convert.ToString(Session["group_code"]);
        // group_code may hold several codes separated by ';'. Only the first is used, so "12;15"
        // becomes "12".
        if (groupcode.Contains(";"))
        {
            string[] Group_Sep = groupcode.Split(';');
            groupcode = Group_Sep[0];
        }
        // An empty value, "0" or "-1" means there is no group, so rights are looked up by user
        // code. The check reads the full session value, so "12;15" takes the group path with "12".
        if (Session["group_code"].ToString().Trim() != "" && Session["group_code"].ToString().Trim() != "0" && Session["group_code"].ToString().Trim() != "-1")
        {
            grouporusercode = " group_code=" + groupcode + "";
        }
        else
        {
            grouporusercode = " user_code=" + Session["usercode"].ToString().Trim() + "";
        }
        string college_code, coll_name, comman_name;
        // ASP.NET session keys are case-insensitive, so "Collegecode" and "collegecode" name the
        // same item.
        college_code = Session["Collegecode"].ToString();
        coll_name = da.GetFunction("select collname from collinfo where  college_code='" + college_code + "'");
        string commonCollegeCode = da.GetFunction("select LinkValue from New_InsSettings where LinkName='UseCommonCollegeCode' and user_code ='" + Session["UserCode"].ToString() + "'");
        // With the per-user setting UseCommonCollegeCode set to "1", the common name replaces
        // collname only when it is longer than one character after trimming. An empty or
        // one-letter com_name keeps collname.
        if (commonCollegeCode == "1")
        {
            comman_name = da.GetFunction("select com_name from collinfo where  college_code='" + college_code + "'").Trim();
            coll_name = comman_name.Length > 1 ? comman_name : coll_name;
        }
        lblcolname.Text = coll_name;
        string color_code = da.GetFunction("select Farvour_color from user_color where user_code='" + Session["UserCode"].ToString() + "' and college_code='" + college_code + "'");
        string clg_color = "";
        // A stored colour of "0" falls back to the default green. Any other value is used as the
        // CSS colour as it is.
        if (color_code.Trim() == "0")
        {
            clg_color = "#06d995";
        }
        else
        {
            clg_color = color_code;
        }
        // The header style and profile labels are set only on the first request. View state
        // carries them across postbacks.
        if (!IsPostBack)
        {
            MainDivIdValue.Attributes.Add("style", "background-color:" + clg_color + ";border-bottom: 6px solid lightyellow; box-shadow: 0 0 11px -4px; height: 58px; left: 0; position: fixed; z-index: 2; top: 0; width: 100%;");
            // A non-empty Staff_Code selects the staff profile. Otherwise the user's full name is
            // shown from usermaster.
            if (Convert.ToString(this.Session["Staff_Code"]) != "")
            {
                // Both photo controls point at the same handler URL for the current staff code.
                this.img_stfphoto.ImageUrl = "~/Handler/staffphoto.ashx?staff_code=" + this.Session["Staff_Code"];
                this.imgstdphoto.ImageUrl = "~/Handler/staffphoto.ashx?staff_code=" + this.Session["Staff_Code"];
                string designation = "";
                // latestrec=1 limits the lookup to the staff member's current stafftrans record.
                // The department query below uses the same filter.
                sql = "select desig_code from stafftrans where staff_code='" + Convert.ToString(this.Session["Staff_Code"]) + "' and latestrec=1";
                designation = da.GetFunction(sql);
                // Name, designation and department are filled only when a designation code is
                // found. Otherwise those labels keep their markup values.
                if (designation != "" && designation != null)
                {
                    string desig = "";
                    sql = "select dm.desig_name from desig_master dm where dm.desig_code='" + designation + "' and collegecode=" + this.Session["collegecode"].ToString() + "";
                    desig = da.GetFunction(sql);
                    string sname = "";
                    sql = "select staff_name from staffmaster where staff_code='" + this.Session["staff_code"] + "'";
                    sname = da.GetFunction(sql);
                    string dept = "";
                    sql = "select dt.dept_acronym from Department dt,stafftrans st where dt.Dept_code=st.dept_code and staff_code='" + this.Session["staff_code"] + "' and latestrec=1";
                    dept = da.GetFunction(sql);
                    lbslstaffname.Text = sname;
                    lbldesignation.Text = desig;
                    lbldept.Text = dept;
                }
            }
            else
            {
                string username = "";
                sql = "select full_name from usermaster where user_code='" + this.Session["UserCode"] + "'";
                username = da.GetFunction(sql);
                lbslstaffname.Text = username;
            }
        }
        // The menus are built on every request, postbacks included, because controls added at run
        // time are not recreated by ASP.NET.
        try
        {
            // Runs before the rights query so that the fixed SMS rows exist and are current when
            // they are read.
            EntryCheck();
            DataSet ds = new DataSet();
            DataView dv = new DataView();
            string q = string.Empty;
            // Two statements in one batch return two tables. Table 0 holds the distinct SMS header
            // names and table 1 holds every granted SMS row, sorted by header and then page
            // priority.
            q = "  select distinct HeaderName from Security_Rights_Details where Rights_Code in(select rights_code from security_user_right where " + grouporusercode + " ) and ModuleName='SMS'";
            q = q + " select ModuleName ,HeaderName ,Rights_Code ,ReportId ,ReportName ,PageName ,HelpURL  from Security_Rights_Details where Rights_Code in (select rights_code from security_user_right where " + grouporusercode + " ) and ModuleName='SMS'  order by HeaderPriority, PagePriority asc";
            ds = da.select_method_wo_parameter(q, "Text");
            // Table 0 is only tested for rows. The four menus come from fixed header filters on
            // table 1.
            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 && ds.Tables[1].Rows.Count > 0)
            {

                // Setting RowFilter on the same DefaultView replaces the previous filter, so dv
                // shows only 'Master' rows here, still in SQL order.
                ds.Tables[1].DefaultView.RowFilter = " HeaderName='Master'";
                dv = ds.Tables[1].DefaultView;
                if (dv.Count > 0)
                {
                    MasterList.Visible = true;
                    for (int row = 0; row < dv.Count; ++row)
                    {
                        HtmlGenericControl Li11 = new HtmlGenericControl("li");
                        tabs1.Controls.Add(Li11);
                        tabs1.Attributes.Add("style", "background-color: #F0F0F0;box-shadow: 0px 0px 8px #999999; -moz-box-shadow: 0px 0px 10px #999999;-webkit-box-shadow: 0px 0px 10px #999999;border: 1px solid #D9D9D9;border-radius: 15px;");
                        HtmlGenericControl anchor = new HtmlGenericControl("a");
                        // Each link opens in a new window. Its href is the stored PageName as it
                        // is, e.g. "SmsSettings.aspx", and its text is ReportName.
                        anchor.Attributes.Add("target", "_blank");
                        anchor.Attributes.Add("href", Convert.ToString(dv[row]["PageName"]));
                        anchor.InnerText = Convert.ToString(dv[row]["ReportName"]);
                        Li11.Controls.Add(anchor);
                    }
                }
                else
                {
                    // The section is hidden when the user has no rights under this header.
                    MasterList.Visible = false;
                }
                // Same pattern for 'Operation'. None of the rows that EntryCheck writes use this
                // header, so only other rows in the table can fill it.
                ds.Tables[1].DefaultView.RowFilter = " HeaderName='Operation'";
                dv = ds.Tables[1].DefaultView;
                if (dv.Count > 0)
                {
                    OperationList.Visible = true;
                    for (int row = 0; row < dv.Count; ++row)
                    {
                        HtmlGenericControl Li11 = new HtmlGenericControl("li");
                        tabs2.Controls.Add(Li11);
                        tabs2.Attributes.Add("style", "background-color: #F0F0F0;box-shadow: 0px 0px 8px #999999; -moz-box-shadow: 0px 0px 10px #999999;-webkit-box-shadow: 0px 0px 10px #999999;border: 1px solid #D9D9D9;border-radius: 15px;");
                        HtmlGenericControl anchor = new HtmlGenericControl("a");
                        anchor.Attributes.Add("target", "_blank");
                        anchor.Attributes.Add("href", Convert.ToString(dv[row]["PageName"]));
                        anchor.InnerText = Convert.ToString(dv[row]["ReportName"]);
                        Li11.Controls.Add(anchor);
                    }
                }
                else
                {
                    OperationList.Visible = false;
                }
                // 'Reports' picks up SMS Report (90002) among others, if granted.
                ds.Tables[1].DefaultView.RowFilter = " HeaderName='Reports'";
                dv = ds.Tables[1].DefaultView;
                if (dv.Count > 0)
                {
                    ReportList.Visible = true;
                    for (int row = 0; row < dv.Count; ++row)
                    {
                        HtmlGenericControl Li11 = new HtmlGenericControl("li");
                        tabs3.Controls.Add(Li11);
                        tabs3.Attributes.Add("style", "background-color: #F0F0F0;box-shadow: 0px 0px 8px #999999; -moz-box-shadow: 0px 0px 10px #999999;-webkit-box-shadow: 0px 0px 10px #999999;border: 1px solid #D9D9D9;border-radius: 15px;");
                        HtmlGenericControl anchor = new HtmlGenericControl("a");
                        anchor.Attributes.Add("target", "_blank");
                        anchor.Attributes.Add("href", Convert.ToString(dv[row]["PageName"]));
                        anchor.InnerText = Convert.ToString(dv[row]["ReportName"]);
                        Li11.Controls.Add(anchor);
                    }
                }
                else
                {
                    ReportList.Visible = false;
                }
                // Same pattern for 'Chart'. Like 'Operation', it has no row from BuildTable.
                ds.Tables[1].DefaultView.RowFilter = " HeaderName='Chart'";
                dv = ds.Tables[1].DefaultView;
                if (dv.Count > 0)
                {
                    ChartList.Visible = true;
                    for (int row = 0; row < dv.Count; ++row)
                    {
                        HtmlGenericControl Li11 = new HtmlGenericControl("li");
                        tabs4.Controls.Add(Li11);
                        tabs4.Attributes.Add("style", "background-color: #F0F0F0;box-shadow: 0px 0px 8px #999999; -moz-box-shadow: 0px 0px 10px #999999;-webkit-box-shadow: 0px 0px 10px #999999;border: 1px solid #D9D9D9;border-radius: 15px;");
                        HtmlGenericControl anchor = new HtmlGenericControl("a");
                        anchor.Attributes.Add("target", "_blank");
                        anchor.Attributes.Add("href", Convert.ToString(dv[row]["PageName"]));
                        anchor.InnerText = Convert.ToString(dv[row]["ReportName"]);
                        Li11.Controls.Add(anchor);
                    }
                }
                else
                {
                    ChartList.Visible = false;
                }
            }
        }
        catch { }
        // Adds hover and border colours based on clg_color to the page head on every request. This
        // needs the page's head element to be a server control.
        LiteralControl ltr2 = new LiteralControl();
        ltr2.Text = @"<style type=""text/css"" rel=""stylesheet"">#showmenupages .has-sub ul li:hover a
                                                {
color:lightyellow;
                                                    background-color:" + clg_color + @";

                                                }
#showmenupages .has-sub ul li a
        {
border-bottom: 1px dotted " + clg_color + @";
}
ul li
{
  border-bottom: 1px dotted " + clg_color + @";
            border-right: 1px dotted " + clg_color + @";
}
ul li:hover
        {
color:lightyellow;
 background-color:" + clg_color + @";
}
a:hover
        {
color:lightyellow;
}
                                                </style>
                                                ";
        Page.Header.Controls.Add(ltr2);
    }
    /// <summary>
    /// Defines the SMS menu entries as rows whose values are added by position, so they must match
    /// the column order above. Master pages have header priority 1 and page priorities 1 to 4. SMS
    /// Report uses header priority 3.
    /// </summary>
    private DataTable BuildTable()
    {
        DataTable dt = new DataTable();
        dt.Columns.Add("RightsCode");
        dt.Columns.Add("Module");
        dt.Columns.Add("Header");
        dt.Columns.Add("ReportId");
        dt.Columns.Add("ReportName");
        dt.Columns.Add("PageName");
        dt.Columns.Add("HelpPage");
        dt.Columns.Add("PagePriority");
        dt.Columns.Add("HeaderPriority");

        dt.Rows.Add("90003", "SMS", "Master", "SMSM01", "Settings", "SmsSettings.aspx", "HelpPage.Html", "1", "1");
        dt.Rows.Add("90001", "SMS", "Master", "SMSM02", "Send", "MessageSenderReport.aspx", "HelpPage.Html", "2", "1");
        dt.Rows.Add("90004", "SMS", "Master", "SMSM03", "College & Degree wise Circular", "CollegeWiseDegreeWiseSendCircularMaster.aspx", "HelpPage.Html", "3", "1");
        dt.Rows.Add("90002", "SMS", "Reports", "SMSR01", "SMS Report", "smsreport.aspx", "HelpPage.Html", "3", "3");
        dt.Rows.Add("90005", "SMS", "Master", "SMSM04", "SMS Group Creation", "SmsGroupCreation.aspx", "HelpPage.Html", "4", "1");
        return dt;
    }

    /// <summary>
    /// Upserts each row from BuildTable by Rights_Code. An existing row is updated in place,
    /// otherwise a new one is inserted. Each row is one database round trip. The try wraps the
    /// whole loop, so the first failing row stops all later rows without an error.
    /// </summary>
    private void EntryCheck()
    {
        DataTable dt = BuildTable();
        try
        {
            for (int row = 0; row < dt.Rows.Count; ++row)
            {
                StringBuilder sb = new StringBuilder();
                string rightscode = Convert.ToString(dt.Rows[row]["RightsCode"]);
                // Builds a single IF EXISTS … UPDATE … ELSE INSERT batch for this row, with every
                // value placed between quotes as text.
                sb.Append("IF Exists (select Rights_Code from Security_Rights_Details where  Rights_Code ='" + rightscode + "') Update Security_Rights_Details set ModuleName ='" + Convert.ToString(dt.Rows[row]["Module"]) + "',HeaderName='" + Convert.ToString(dt.Rows[row]["Header"]) + "' ,ReportId='" + Convert.ToString(dt.Rows[row]["ReportId"]) + "' ,ReportName='" + Convert.ToString(dt.Rows[row]["ReportName"]) + "' ,PageName='" + Convert.ToString(dt.Rows[row]["PageName"]) + "' ,HelpURL='" + Convert.ToString(dt.Rows[row]["HelpPage"]) + "' ,PagePriority='" + Convert.ToString(dt.Rows[row]["PagePriority"]) + "' ,HeaderPriority='" + Convert.ToString(dt.Rows[row]["HeaderPriority"]) + "' where Rights_Code ='" + rightscode + "' ELSE insert into Security_Rights_Details (ModuleName ,HeaderName ,Rights_Code ,ReportId ,ReportName ,PageName ,HelpURL ,PagePriority ,HeaderPriority ) values ('" + Convert.ToString(dt.Rows[row]["Module"]) + "','" + Convert.ToString(dt.Rows[row]["Header"]) + "','" + rightscode + "','" + Convert.ToString(dt.Rows[row]["ReportId"]) + "','" + Convert.ToString(dt.Rows[row]["ReportName"]) + "','" + Convert.ToString(dt.Rows[row]["PageName"]) + "','" + Convert.ToString(dt.Rows[row]["HelpPage"]) + "','" + Convert.ToString(dt.Rows[row]["PagePriority"]) + "','" + Convert.ToString(dt.Rows[row]["HeaderPriority"]) + "')");
                da.update_method_wo_parameter(sb.ToString(), "Text");
            }
        }
        catch { }
    }
    /// <summary>
    /// Logs the user out. If Entry_Code is in session, it is passed to userTimeOut first, then the
    /// session is abandoned and emptied and the forms-authentication ticket is removed.
    /// </summary>
    protected void lb2_Click(object sender, EventArgs e)
    {
        if (this.Session["Entry_Code"] != null)
        {
            string UserCode_IPAddress = this.Session["Entry_Code"].ToString();
            da.userTimeOut(UserCode_IPAddress);
        }
        this.Session.Abandon();
        this.Session.Clear();
        this.Session.RemoveAll();
        FormsAuthentication.SignOut();
        // Passing false lets the current response finish instead of ending it at once.
        Response.Redirect("~/Default.aspx", false);
    }
} /*class ends*/
