using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace DravanoDataAccess
{
    /// <summary>
    /// Runs the site's SQL on the database named by the "college" connection string in Web.config;
    /// Connection() serves the sign-in page and the photo handler too.
    /// </summary>
    public class DAccess2
    {
        public static SqlConnection Connection()
        {
            return new SqlConnection(ConfigurationManager.ConnectionStrings["college"].ConnectionString);
        }

        /// <summary>
        /// Returns the first column of the first row as a string, or "0" when the query returns no row.
        /// </summary>
        public string GetFunction(string sql)
        {
            using (SqlConnection con = Connection())
            {
                con.Open();
                object value = new SqlCommand(sql, con).ExecuteScalar();
                return value == null ? "0" : Convert.ToString(value);
            }
        }

        /// <summary>
        /// Returns every result set of the batch, one table each; type names the CommandType.
        /// </summary>
        public DataSet select_method_wo_parameter(string sql, string type)
        {
            using (SqlConnection con = Connection())
            {
                SqlCommand cmd = new SqlCommand(sql, con);
                cmd.CommandType = (CommandType)Enum.Parse(typeof(CommandType), type);
                DataSet ds = new DataSet();
                new SqlDataAdapter(cmd).Fill(ds);
                return ds;
            }
        }

        /// <summary>
        /// Runs the statement and returns the rows affected; type names the CommandType.
        /// </summary>
        public int update_method_wo_parameter(string sql, string type)
        {
            using (SqlConnection con = Connection())
            {
                SqlCommand cmd = new SqlCommand(sql, con);
                cmd.CommandType = (CommandType)Enum.Parse(typeof(CommandType), type);
                con.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Records the sign-out time on the sign-in entry.
        /// </summary>
        public void userTimeOut(string entryCode)
        {
            using (SqlConnection con = Connection())
            {
                SqlCommand cmd = new SqlCommand("update UserEntry set logout_time=CURRENT_TIMESTAMP where Entry_Code=@entry_code", con);
                cmd.Parameters.AddWithValue("@entry_code", entryCode);
                con.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}
