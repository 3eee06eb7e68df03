/*
 * Sends every row of the AbandonRate table to a gateway service as JSON when the page loads, then
 * writes one ServiceLog row describing the result. Page_Load copies the rows into AgentData
 * objects, wraps them in a records array, and posts them with Basic authentication. The response's
 * result and ID are logged on success, and an Error marker is logged otherwise. The same open
 * connection serves both the read and the log insert.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Configuration;
namespace ZalsaTro
{
    public partial class Abandonrate : System.Web.UI.Page
    {
        SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["myConnectionString"].ToString());
        protected async void Page_Load(object sender, EventArgs e)
        {
            List<AgentData> agentDataList = new List<AgentData>();
            using (conn)
            {
                conn.Open();
                // There is no ORDER BY, so records go out in whatever order SQL Server returns
                // them. Casting to date drops the time of day, so Report_Date carries only the
                // day.
                using ( SqlCommand command = new SqlCommand("SELECT cast([Report_date] as date) as Report_date ,[Total_Calls] ,[Connected_Calls] ,[Abandon_Queue] FROM [ZENLANIA].[dbo].[AbandonRate]", conn))
                {
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Report_Date is formatted as yyyy-MM-dd with no time part. batchId is
                            // "B" followed by the current server date as ddMMyyyy. The three
                            // counts pass through Convert.ToInt32, so a NULL column (DBNull)
                            // throws InvalidCastException and stops the page before any post or
                            // log entry.
                            AgentData agentData = new AgentData
                            {
                                batchId = "B"+DateTime.Now.ToString("ddMMyyyy"),
                                Report_Date =Convert.ToDateTime(reader["Report_Date"]).ToString("yyyy-MM-dd"),
                                Total_Calls = Convert.ToInt32(reader["Total_Calls"]),
                                Connected_Calls=Convert.ToInt32(reader["Connected_Calls"]),
                                Abandon_Queue=Convert.ToInt32(reader["Abandon_Queue"])
                            };
                            agentDataList.Add(agentData);
                        }
                    }
                }
                // Serializes to {"records":[...]}, using AgentData's property names as field
                // names. With no rows, an empty array is still sent.
                var requestObject =new {records = agentDataList};
                string jsonRequest = JsonConvert.SerializeObject(requestObject);

                string wadlUrl = ConfigurationManager.AppSettings["SoaGateway"] + "/soa-infra/resources/D-lake/abandon_rate!1.0/AndonRate";

                using (var httpClient = new HttpClient())
                {
                    string username = "<username>";
                    string password = "<password>";
                    string credentials = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(username + ":" + password));
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);

                    var content = new StringContent(jsonRequest, System.Text.Encoding.UTF8, "application/json");
                    // Only an HTTP reply reaches the branches below. A connection failure throws
                    // from PostAsync, and no ServiceLog row is written.
                    HttpResponseMessage response = await httpClient.PostAsync(wadlUrl, content);
                
                    if (response.IsSuccessStatusCode)
                    {// Request was successful, handle the response
                        // For example, to read the response content:
                        var jsonResponse = await response.Content.ReadAsStringAsync();

                        // Parse the JSON response and extract "result" and "ID"
                        var json = Newtonsoft.Json.Linq.JObject.Parse(jsonResponse);
                        var result = json["result"].ToString();
                        // The gateway's ID, not the local batchId, is stored in BatchID. Both keys
                        // must exist in the reply, because indexing a missing key yields null and
                        // ToString would then throw.
                        var ID = json["ID"].ToString();
                        string queryInsert = "insert into ServiceLog (ReportType,BatchID,Result) values (@ReportType,@ID,@Result)";
                        using (SqlCommand command = new SqlCommand(queryInsert, conn))
                        {
                            command.Parameters.AddWithValue("@Result", result);
                            command.Parameters.AddWithValue("@ID", ID);
                            command.Parameters.AddWithValue("@ReportType", "Abandonrate");
                            command.ExecuteNonQuery();
                        }

                    }
                    else
                    {
                        // The failure row keeps the same ReportType label but stores Error with an
                        // empty BatchID, discarding the status code.
                        string queryInsert = "insert into ServiceLog (ReportType,BatchID,Result) values (@ReportType,@ID,@Result)";

                        using (SqlCommand command = new SqlCommand(queryInsert, conn))
                        {
                            command.Parameters.AddWithValue("@Result", "Error");
                            command.Parameters.AddWithValue("@ID", "");
                            command.Parameters.AddWithValue("@ReportType", "Abandonrate");
                            command.ExecuteNonQuery();
                        }

                    }
                }
            }
        }
        /// <summary>
        /// Field set of one abandon-rate record as posted. Each count is an integer.
        /// </summary>
        public class AgentData
        {
            public string batchId { get; set; }
            public string Report_Date { get; set; }
            public int Total_Calls { get; set; }
            public int Connected_Calls { get; set; }
            public int Abandon_Queue { get; set; }

        }
    }
}
