/*
 * Posts the full AverageHoldTime table to a gateway service on each page load and logs what
 * happened in ServiceLog. Page_Load turns every row into an AgentData holding a queue duration and
 * a call status, serializes the list under a records key, and sends it with a Basic authorization
 * header. A 2xx reply is parsed for result and ID, which are stored. Any other status stores
 * Error.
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
    public partial class AveargeHold : System.Web.UI.Page
    {
        SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["myConnectionString"].ToString());
        protected async void Page_Load(object sender, EventArgs e)
        {
            List<AgentData> agentDataList = new List<AgentData>();
            // The connection opened here is reused by the ServiceLog insert after the HTTP call,
            // so that insert must stay inside this block; disposing conn here also ends its use
            // for this page instance.
            using (conn)
            {
                conn.Open();
                // time(0) rounds to whole seconds. Rows are posted oldest first.
                using (SqlCommand command = new SqlCommand("SELECT cast([Report_date] as datetime) as Report_date ,[Account_Code] ,CAST([Queue_Duration] AS time(0)) as Queue_Duration ,Call_Status FROM [ZENLANIA].[dbo].[AverageHoldTime] order by cast([Report_date] as datetime) asc", conn))
                {
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Queue_Duration round-trips through text: a time(0) value such as
                            // 00:01:40 is read as a TimeSpan, turned into a string, and parsed
                            // back into 1 minute 40 seconds. A NULL queue time yields empty text,
                            // and Parse throws. batchId depends only on the run date, not on
                            // Report_date.
                            AgentData agentData = new AgentData
                            {
                                batchId = "B"+DateTime.Now.ToString("ddMMyyyy"),
                                Report_Date = Convert.ToDateTime(reader["Report_Date"]).ToString("yyyy-MM-dd HH:mm:ss"),
                                Account_Code = reader["Account_Code"].ToString(),
                                Queue_Duration = TimeSpan.Parse(reader["Queue_Duration"].ToString()),
                                Call_Status = reader["Call_Status"].ToString()
                            };
                            agentDataList.Add(agentData);
                        }
                    }
                }
                // Produces {"records":[...]}. Json.NET writes Queue_Duration as "hh:mm:ss" text,
                // and no filter is applied, so every table row is sent on every run.
                var requestObject = new { records = agentDataList };
                string jsonRequest = JsonConvert.SerializeObject(requestObject);

                string wadlUrl = ConfigurationManager.AppSettings["SoaGateway"] + "/soa-infra/resources/D-lake/average_hold_time!1.0/AvarageHoldTime";

                using (var httpClient = new HttpClient())
                {
                    string username = "<username>";
                    string password = "<password>";
                    // The header value is Base64 of the ASCII text "user:password", as Basic
                    // authentication requires.
                    string credentials = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(username + ":" + password));
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);

                    var content = new StringContent(jsonRequest, System.Text.Encoding.UTF8, "application/json");
                    HttpResponseMessage response = await httpClient.PostAsync(wadlUrl, content);
                    // IsSuccessStatusCode holds for status codes 200 through 299.
                    if (response.IsSuccessStatusCode)
                    {// Request was successful, handle the response
                     // For example, to read the response content:
                        var jsonResponse = await response.Content.ReadAsStringAsync();

                        // Parse the JSON response and extract "result" and "ID"
                        var json = Newtonsoft.Json.Linq.JObject.Parse(jsonResponse);
                        // "result" and "ID" must both appear in the reply with exactly this
                        // casing. A missing key makes the indexer return null, and ToString then
                        // throws, so no log row is written.
                        var result = json["result"].ToString();
                        var ID = json["ID"].ToString();
                        string queryInsert = "insert into ServiceLog (ReportType,BatchID,Result) values (@ReportType,@ID,@Result)";

                        using (SqlCommand command = new SqlCommand(queryInsert, conn))
                        {
                            command.Parameters.AddWithValue("@Result", result);
                            command.Parameters.AddWithValue("@ID", ID);
                            // "AverageHold" marks this export's rows among the other reports
                            // written to ServiceLog.
                            command.Parameters.AddWithValue("@ReportType", "AverageHold");
                            command.ExecuteNonQuery();
                        }

                    }
                    else
                    {
                        // Failure is logged with Result Error and an empty BatchID, and the
                        // response body is not read.
                        string queryInsert = "insert into ServiceLog (ReportType,BatchID,Result) values (@ReportType,@ID,@Result)";

                        using (SqlCommand command = new SqlCommand(queryInsert, conn))
                        {
                            command.Parameters.AddWithValue("@Result", "Error");
                            command.Parameters.AddWithValue("@ID", "");
                            command.Parameters.AddWithValue("@ReportType", "AverageHold");
                            command.ExecuteNonQuery();
                        }

                    }
                }
            }
        }

        /// <summary>
        /// The record shape sent to the gateway, with property names used verbatim as JSON field
        /// names.
        /// </summary>
        public class AgentData
        {
            public string batchId { get; set; }
            public string Report_Date { get; set; }
            public string Account_Code { get; set; }
            public TimeSpan Queue_Duration { get; set; }
            public string Call_Status { get; set; }

        }
    }
}
