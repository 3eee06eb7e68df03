/*
 * Exports the whole Average_Handling_Time table to a gateway service on every page load and
 * records the outcome. Page_Load reads all rows into a list of AgentData, serializes that list as
 * a JSON object holding one records array, and posts it with Basic authentication. The single
 * connection field serves both the read and the ServiceLog insert that follows the HTTP call. That
 * insert stores either the gateway's result and ID or an Error marker.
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
    public partial class AHTServiceInvoke : System.Web.UI.Page
    {
        SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["myConnectionString"].ToString());
        protected async void Page_Load(object sender, EventArgs e)
        {
            List<AgentData> agentDataList = new List<AgentData>();
            // Everything below runs while this connection is open, including the ServiceLog insert
            // after the HTTP call. An insert moved past this block's closing brace would run on a
            // disposed connection.
            using (conn)
            {
                conn.Open();
                // Each duration is rounded to whole seconds by time(0). Rows are posted in ascending
                // date order.
                using (SqlCommand command = new SqlCommand("SELECT cast([Report_date] as datetime) as Report_date ,[AGENT_FULL_NAME] ,Account_Code,CAST([hold_Duration] AS time(0)) as hold_Duration ,CAST([talk_duration] AS time(0)) as talk_duration ,CAST([acw_Duration] AS time(0)) as acw_Duration FROM [ZENLANIA].[dbo].[Average_Handling_Time] order by cast([Report_date] as datetime) asc", conn))
                {
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // batchId is "B" plus the server's current date as ddMMyyyy, so rows
                            // read on the same day share one value, independent of Report_date.
                            // Each time(0) column arrives as a TimeSpan whose text, such as
                            // 00:03:25, TimeSpan.Parse turns back into 3 minutes 25 seconds. A
                            // NULL duration gives empty text, which Parse rejects with a
                            // FormatException before anything is posted. Total_Calls is an empty
                            // string on every row.
                            AgentData agentData = new AgentData
                            {
                                batchId = "B"+DateTime.Now.ToString("ddMMyyyy"),
                                Report_Date = Convert.ToDateTime(reader["Report_Date"]).ToString("yyyy-MM-dd HH:mm:ss"),
                                Agent_Full_Name = reader["Agent_Full_Name"].ToString(),
                                Account_Code = reader["Account_Code"].ToString(),
                                Talk_Duration = TimeSpan.Parse(reader["Talk_Duration"].ToString()),
                                Hold_Duration = TimeSpan.Parse(reader["Hold_Duration"].ToString()),
                                ACW_Duration = TimeSpan.Parse(reader["ACW_Duration"].ToString()),
                                Total_Calls=""
                            };
                            agentDataList.Add(agentData);
                        }
                    }
                }
                // The body becomes {"records":[...]}, with one element per row. Json.NET writes
                // each TimeSpan as text such as "00:03:25", and an empty table still posts an
                // empty array.
                var requestObject = new {records = agentDataList };
                string jsonRequest = JsonConvert.SerializeObject(requestObject);

                string wadlUrl = ConfigurationManager.AppSettings["SoaGateway"] + "/soa-infra/resources/D-lake/average_handling!1.0/AverageHandling";

                using (var httpClient = new HttpClient())
                {
                    string username = "<username>";
                    string password = "<password>";
                    string credentials = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(username + ":" + password));
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                
                    var content = new StringContent(jsonRequest, System.Text.Encoding.UTF8, "application/json");
                    HttpResponseMessage response = await httpClient.PostAsync(wadlUrl, content);

                    if (response.IsSuccessStatusCode)
                    {// Request was successful, handle the response
                        // For example, to read the response content:
                        var jsonResponse = await response.Content.ReadAsStringAsync();

                        // Parse the JSON response and extract "result" and "ID"
                        var json = Newtonsoft.Json.Linq.JObject.Parse(jsonResponse);
                        // Keys match case-sensitively and both must be present. The indexer
                        // returns null for a missing key, and ToString on it would throw before
                        // the log row is written.
                        var result = json["result"].ToString();
                        var ID = json["ID"].ToString();
                        // BatchID receives the ID returned by the gateway, not the batchId sent in
                        // the records.
                        string queryInsert = "insert into ServiceLog (ReportType,BatchID,Result) values (@ReportType,@ID,@Result)";

                        using (SqlCommand command = new SqlCommand(queryInsert, conn))
                        {
                            command.Parameters.AddWithValue("@Result", result);
                            command.Parameters.AddWithValue("@ID", ID);
                            command.Parameters.AddWithValue("@ReportType", "AverageHandling");
                            command.ExecuteNonQuery();
                        }

                    }
                    else
                    {
                        // A non-2xx reply is logged as Error with an empty BatchID. Neither the
                        // status code nor the response body is kept.
                        string queryInsert = "insert into ServiceLog (ReportType,BatchID,Result) values (@ReportType,@ID,@Result)";

                        using (SqlCommand command = new SqlCommand(queryInsert, conn))
                        {
                            command.Parameters.AddWithValue("@Result", "Error");
                            command.Parameters.AddWithValue("@ID", "");
                            command.Parameters.AddWithValue("@ReportType", "AverageHandling");
                            command.ExecuteNonQuery();
                        }

                    }
                }
            }
        }
        /// <summary>
        /// One posted record. Each property name becomes a JSON field name, so renaming a property
        /// changes what the gateway receives.
        /// </summary>
        public class AgentData
        {
            public string batchId { get; set; }
            public string Report_Date { get; set; }
            public string Agent_Full_Name { get; set; }
            public string Account_Code { get; set; }
            public TimeSpan Talk_Duration { get; set; }
            public TimeSpan Hold_Duration { get; set; }
            public TimeSpan ACW_Duration { get; set; }
            public string Total_Calls { get; set; }
        }
    }
}
