// Stand-in for the program's sign-in page, which is not in this repository: it signs in a user of
// usermaster by user code alone and sets the session values that the SMS master page reads.
using System;
using System.Data.SqlClient;
using System.Web.Security;
using DravanoDataAccess;

public partial class _Default : System.Web.UI.Page
{
    protected void btnlogin_Click(object sender, EventArgs e)
    {
        string usercode = txtusercode.Text.Trim();
        string entrycode = usercode + "_" + Request.UserHostAddress;
        using (SqlConnection con = DAccess2.Connection())
        {
            SqlCommand cmd = new SqlCommand("select college_code, group_code, staff_code from usermaster where user_code=@user_code", con);
            cmd.Parameters.AddWithValue("@user_code", usercode);
            con.Open();
            using (SqlDataReader dr = cmd.ExecuteReader())
            {
                if (!dr.Read())
                {
                    lblmsg.Text = "Unknown user code.";
                    return;
                }
                Session["collegecode"] = Convert.ToString(dr["college_code"]);
                Session["group_code"] = Convert.ToString(dr["group_code"]);
                Session["Staff_Code"] = Convert.ToString(dr["staff_code"]);
            }
            Session["usercode"] = usercode;
            Session["Entry_Code"] = entrycode;
            cmd = new SqlCommand("insert into UserEntry (Entry_Code, user_code, login_time) values (@entry_code, @user_code, CURRENT_TIMESTAMP)", con);
            cmd.Parameters.AddWithValue("@entry_code", entrycode);
            cmd.Parameters.AddWithValue("@user_code", usercode);
            cmd.ExecuteNonQuery();
        }
        FormsAuthentication.SetAuthCookie(usercode, false);
        Response.Redirect("~/SMSHome.aspx");
    }
}
