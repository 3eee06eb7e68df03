// Stand-in for the SOA gateway: an HTTP server on localhost:8081 serving by POST the four D-lake REST resources
// the pages post to. It checks the Basic credentials it was started with and the {"records":[...]} body, appends
// each batch it takes as "resource <tab> ID <tab> body" to run/gateway/batches.log and answers {"result","ID"}.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

static class GatewayStandIn
{
    static readonly string[] Resources = { "average_handling!1.0/AverageHandling", "abandon_rate!1.0/AndonRate", "average_hold_time!1.0/AvarageHoldTime", "average_speed_of_answer!1.0/AverageSpeedOfAnswer" };

    public static async Task Run(string username, string password)
    {
        var authorization = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(username + ":" + password));
        Directory.CreateDirectory("run/gateway");
        var listener = new HttpListener();
        listener.Prefixes.Add("http://localhost:8081/");
        listener.Start();
        while (true)
        {
            var context = await listener.GetContextAsync();
            var request = context.Request;
            var resource = Resources.FirstOrDefault(r => request.HttpMethod == "POST" && request.RawUrl == "/soa-infra/resources/D-lake/" + r);
            string body = new StreamReader(request.InputStream).ReadToEnd(), answer = "";
            JsonArray records = null;
            try
            {
                records = JsonNode.Parse(body)?["records"] as JsonArray;
            }
            catch (JsonException)
            {
            }
            context.Response.StatusCode = resource == null ? 404 : request.Headers["Authorization"] != authorization ? 401 : records == null ? 400 : 200;
            if (context.Response.StatusCode == 200)
            {
                var id = Guid.NewGuid().ToString("N");
                File.AppendAllText("run/gateway/batches.log", $"{resource.Split('/')[1]}\t{id}\t{body.ReplaceLineEndings(" ")}\n");
                answer = new JsonObject { ["result"] = $"{records.Count} records taken", ["ID"] = id }.ToJsonString();
            }
            context.Response.ContentType = "application/json";
            context.Response.Close(Encoding.UTF8.GetBytes(answer), false);
        }
    }

    // "tds" runs the SQL Server stand-in; "gateway [user password]" runs this one.
    static Task Main(string[] args) => args[0] == "tds" ? SqlServerStandIn.Run() : Run(args.ElementAtOrDefault(1) ?? "<username>", args.ElementAtOrDefault(2) ?? "<password>");
}
