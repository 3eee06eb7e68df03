/*
 * Sends every row of Average_Speed_of_Answer to a gateway service whenever the page loads, then
 * logs the outcome in ServiceLog. Page_Load reads each row into an AgentData carrying queue and
 * ring durations plus call status, wraps the list in a records object, and posts it as JSON under
 * Basic authentication. The reply's result and ID are logged on success, and Error is logged
 * otherwise. The read and the log insert share one connection.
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
    public partial class AvgSpeedAns : System.Web.UI.Page
    {
        /// <summary>
        /// A new page object, and with it a new connection, is built for each request. The using
        /// block in Page_Load disposes this connection after the log insert.
        /// </summary>
        SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["myConnectionString"].ToString());
        protected async void Page_Load(object sender, EventArgs e)
        {
            List<AgentData> agentDataList = new List<AgentData>();
            using (conn)
            {
                conn.Open();
                // time(0) rounds off fractions of a second, so each duration is a whole number of seconds
                // under 24 hours. Ordering by date posts the oldest rows first.
                using (SqlCommand command = new SqlCommand("SELECT cast([Report_date] as datetime) as Report_date ,[Account_Code] ,CAST([Queue_Duration] AS time(0)) as Queue_Duration ,CAST([Agent_Ring_Duration] AS time(0)) as Agent_Ring_Duration,Call_Status FROM [ZENLANIA].[dbo].[Average_Speed_of_Answer] order by cast([Report_date] as datetime) asc", conn))
                {
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Both durations travel as text and back: a time(0) value like
                            // 00:00:45 becomes a TimeSpan, then the string "00:00:45", then
                            // TimeSpan.Parse returns 45 seconds. A NULL in either column gives
                            // empty text, which Parse rejects with a FormatException before
                            // anything is sent. batchId is "B" plus today's server date as
                            // ddMMyyyy.
                            AgentData agentData = new AgentData
                            {
                                batchId = "B"+DateTime.Now.ToString("ddMMyyyy"),
                                Report_Date = Convert.ToDateTime(reader["Report_Date"]).ToString("yyyy-MM-dd HH:mm:ss"),
                                Account_Code = reader["Account_Code"].ToString(),
                                Queue_Duration =TimeSpan.Parse(reader["Queue_Duration"].ToString()),
                                Agent_Ring_Duration = TimeSpan.Parse(reader["Agent_Ring_Duration"].ToString()),
                                Call_Status = reader["Call_Status"].ToString()
                            };
                            agentDataList.Add(agentData);
                        }
                    }
                }
           
                // The posted body is {"records":[...]} with AgentData's property names as keys.
                // Durations are written as "hh:mm:ss" strings, and an empty table still posts an
                // empty array.
                var requestObject = new { records=agentDataList };
                string jsonRequest = JsonConvert.SerializeObject(requestObject);

                // The SoaGateway app setting supplies the part of the address before /soa-infra.
                // The fixed remainder selects the speed-of-answer service.
                string wadlUrl = ConfigurationManager.AppSettings["SoaGateway"] + "/soa-infra/resources/D-lake/average_speed_of_answer!1.0/AverageSpeedOfAnswer";

                using (var httpClient = new HttpClient())
                {
                    string username = "<username>";
                    string password = "<password>";
                    string credentials = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(username + ":" + password));
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);

                    var content = new StringContent(jsonRequest, System.Text.Encoding.UTF8, "application/json");
                    // Only HTTP replies reach the branches below. If the request itself fails,
                    // PostAsync throws and nothing is logged.
                    HttpResponseMessage response = await httpClient.PostAsync(wadlUrl, content);
                    if (response.IsSuccessStatusCode)
                    {// Request was successful, handle the response
                     // For example, to read the response content:
                        var jsonResponse = await response.Content.ReadAsStringAsync();

                        // Parse the JSON response and extract "result" and "ID"
                        var json = Newtonsoft.Json.Linq.JObject.Parse(jsonResponse);
                        // Both keys are required with this exact casing. A missing one makes the
                        // indexer return null, and ToString then throws before the insert.
                        var result = json["result"].ToString();
                        var ID = json["ID"].ToString();
                        string queryInsert = "insert into ServiceLog (ReportType,BatchID,Result) values (@ReportType,@ID,@Result)";

                        using (SqlCommand command = new SqlCommand(queryInsert, conn))
                        {
                            // The gateway's ID fills BatchID. The batchId sent with the records is
                            // not logged.
                            command.Parameters.AddWithValue("@Result", result);
                            command.Parameters.AddWithValue("@ID", ID);
                            command.Parameters.AddWithValue("@ReportType", "AverageSpeedofAnswer");
                            command.ExecuteNonQuery();
                        }

                    }
                    else
                    {
                        // A non-2xx status is recorded as Error with an empty BatchID. The status
                        // code itself is not kept.
                        string queryInsert = "insert into ServiceLog (ReportType,BatchID,Result) values (@ReportType,@ID,@Result)";
                        using (SqlCommand command = new SqlCommand(queryInsert, conn))
                        {
                            command.Parameters.AddWithValue("@Result", "Error");
                            command.Parameters.AddWithValue("@ID", "");
                            command.Parameters.AddWithValue("@ReportType", "AverageSpeedofAnswer");
                            command.ExecuteNonQuery();
                        }

                    }
                }
            }
        }
        /// <summary>
        /// The payload shape of one speed-of-answer record, with property names serialized
        /// unchanged as JSON field names.
        /// </summary>
        public class AgentData
        {
            public string batchId { get; set; }
            public string Report_Date { get; set; }
            public string Account_Code { get; set; }
            public TimeSpan Queue_Duration { get; set; }
            public TimeSpan Agent_Ring_Duration { get; set; }
            public string Call_Status { get; set; }

        }
    }
}
