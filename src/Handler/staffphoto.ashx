<%@ WebHandler Language="C#" Class="staffphoto" %>

using System;
using System.Data.SqlClient;
using System.Web;
using DravanoDataAccess;

/// <summary>
/// Writes the photo of the staff member named by the staff_code query value, or answers 404 when
/// StaffPhoto holds none.
/// </summary>
public class staffphoto : IHttpHandler
{
    public void ProcessRequest(HttpContext context)
    {
        using (SqlConnection con = DAccess2.Connection())
        {
            SqlCommand cmd = new SqlCommand("select photo from StaffPhoto where staff_code=@staff_code", con);
            cmd.Parameters.AddWithValue("@staff_code", context.Request.QueryString["staff_code"]);
            con.Open();
            byte[] photo = cmd.ExecuteScalar() as byte[];
            if (photo == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.ContentType = "image/png";
            context.Response.BinaryWrite(photo);
        }
    }

    public bool IsReusable
    {
        get { return true; }
    }
}
