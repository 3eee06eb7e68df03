// Runs each page through the site as ./start sets it going: rows put into PostgreSQL, the page requested over
// HTTP, then its ServiceLog row and the batch that the gateway stand-in took (run/gateway/batches.log).
using System.Diagnostics;
using Npgsql;
using Xunit;

public class PageTests
{
    /// <summary>
    /// Four directories above the build output; Shell runs its commands there and batches.log is
    /// read under it.
    /// </summary>
    static readonly string Root = Path.GetFullPath("../../../..", AppContext.BaseDirectory);
    /// <summary>
    /// The batchId the pages are expected to send, for example B01032024 on 1 March 2024; it is
    /// computed once when the class loads.
    /// </summary>
    static readonly string Batch = "B" + DateTime.Now.ToString("ddMMyyyy");

    [Fact]
    public void AHTServiceInvokePostsRowsByDateAndLogsTheAnswer()
    {
        // Inserted columns are date, agent, account, hold, talk and ACW, so "00:00:05.25" is
        // expected as Hold_Duration "00:00:05" and "00:02:05.4" as Talk_Duration "00:02:05"; Bob's
        // earlier date comes first, and Ann's null account is sent as "".
        Run("AHTServiceInvoke", "Average_Handling_Time", "AverageHandling", "AverageHandling",
            [["2024-03-02 10:00:00", "Ann", null, "00:00:05.25", "00:02:05.4", "00:00:10"], ["2024-03-01 09:30:15", "Bob", "ACC1", "00:01:00", "00:03:00.1", "00:00:20"]],
            $$"""[{"batchId":"{{Batch}}","Report_Date":"2024-03-01 09:30:15","Agent_Full_Name":"Bob","Account_Code":"ACC1","Talk_Duration":"00:03:00","Hold_Duration":"00:01:00","ACW_Duration":"00:00:20","Total_Calls":""},{"batchId":"{{Batch}}","Report_Date":"2024-03-02 10:00:00","Agent_Full_Name":"Ann","Account_Code":"","Talk_Duration":"00:02:05","Hold_Duration":"00:00:05","ACW_Duration":"00:00:10","Total_Calls":""}]""");
    }

    [Fact]
    public void AbandonratePostsRowsAsDatesAndLogsTheAnswer()
    {
        // Here the rows keep their inserted order, each date is cut to its day ("2024-03-02
        // 10:00:00" becomes "2024-03-02"), and the counts are sent as JSON numbers rather than
        // strings.
        Run("Abandonrate", "AbandonRate", "AndonRate", "Abandonrate",
            [["2024-03-02 10:00:00", "10", "8", "2"], ["2024-03-01 09:30:15", "5", "5", "0"]],
            $$"""[{"batchId":"{{Batch}}","Report_Date":"2024-03-02","Total_Calls":10,"Connected_Calls":8,"Abandon_Queue":2},{"batchId":"{{Batch}}","Report_Date":"2024-03-01","Total_Calls":5,"Connected_Calls":5,"Abandon_Queue":0}]""");
    }

    [Fact]
    public void AveargeHoldPostsRowsByDateAndLogsTheAnswer()
    {
        // Rows are expected in date order, with a null account code sent as "" and queue durations
        // cut to whole seconds ("00:00:05.25" becomes "00:00:05").
        Run("AveargeHold", "AverageHoldTime", "AvarageHoldTime", "AverageHold",
            [["2024-03-02 10:00:00", null, "00:00:05.25", "Answered"], ["2024-03-01 09:30:15", "ACC1", "00:01:30", "Abandoned"]],
            $$"""[{"batchId":"{{Batch}}","Report_Date":"2024-03-01 09:30:15","Account_Code":"ACC1","Queue_Duration":"00:01:30","Call_Status":"Abandoned"},{"batchId":"{{Batch}}","Report_Date":"2024-03-02 10:00:00","Account_Code":"","Queue_Duration":"00:00:05","Call_Status":"Answered"}]""");
    }

    [Fact]
    public void AvgSpeedAnsPostsRowsByDateAndLogsTheAnswer()
    {
        Run("AvgSpeedAns", "Average_Speed_of_Answer", "AverageSpeedOfAnswer", "AverageSpeedofAnswer",
            [["2024-03-02 10:00:00", null, "00:00:05.25", "00:00:03.3", "Answered"], ["2024-03-01 09:30:15", "ACC1", "00:01:30", "00:00:07", "Abandoned"]],
            $$"""[{"batchId":"{{Batch}}","Report_Date":"2024-03-01 09:30:15","Account_Code":"ACC1","Queue_Duration":"00:01:30","Agent_Ring_Duration":"00:00:07","Call_Status":"Abandoned"},{"batchId":"{{Batch}}","Report_Date":"2024-03-02 10:00:00","Account_Code":"","Queue_Duration":"00:00:05","Agent_Ring_Duration":"00:00:03","Call_Status":"Answered"}]""");
    }

    [Fact]
    public void RefusedCredentialsLogErrorWithEmptyBatchId()
    {
        Clean("AbandonRate", "Abandonrate");
        Shell("kill $(cat run/gateway.pid) && ./start other secret");
        try
        {
            Request("Abandonrate");
            Assert.Equal(("", "Error"), LogRow("Abandonrate"));
        }
        finally
        {
            // The default gateway is restored even when the assertion fails, so the later tests
            // still get 200 answers.
            Shell("kill $(cat run/gateway.pid) && ./start");
            Clean("AbandonRate", "Abandonrate");
        }
    }

    static void Run(string page, string table, string resource, string reportType, string[][] rows, string records)
    {
        Clean(table, reportType);
        try
        {
            int width = rows[0].Length;
            // For two rows of width 4 this builds "insert into AbandonRate values
            // ($1,$2,$3,$4),($5,$6,$7,$8)" and binds the rows flattened in order.
            Sql($"insert into {table} values " + string.Join(",", rows.Select((_, i) => "(" + string.Join(",", Enumerable.Range(i * width + 1, width).Select(n => "$" + n)) + ")")), rows.SelectMany(r => r).ToArray());
            Request(page);
            var (id, result) = LogRow(reportType);
            // A page that closes its connection hands it back to the pool a moment after its insert, and the next request
            // takes it again.
            Thread.Sleep(300);
            int connections = SiteConnections();
            // Removing the first log row makes the second LogRow wait for the new request's row,
            // so the connection count is read only after that page has finished.
            Sql("delete from ServiceLog where ReportType = $1", reportType);
            Request(page);
            LogRow(reportType);
            Assert.True(SiteConnections() <= connections, $"{page} left its database connection open");
            Assert.Equal($"{rows.Length} records taken", result);
            // Each log line splits on tabs into resource, ID and body; Single fails when the ID is
            // missing or appears twice, and the body is compared as exact JSON text, so key order
            // and spacing matter.
            Assert.Equal([resource, id, $$"""{"records":{{records}}}"""], File.ReadLines(Path.Combine(Root, "run/gateway/batches.log")).Select(l => l.Split('\t')).Single(f => f[1] == id));
        }
        finally
        {
            Clean(table, reportType);
        }
    }

    static void Clean(string table, string reportType)
    {
        // The table name is interpolated because identifiers cannot be bound as parameters; every
        // caller here passes a fixed name.
        Sql($"delete from {table}");
        Sql("delete from ServiceLog where ReportType = $1", reportType);
    }

    static void Request(string page)
    {
        using (var client = new HttpClient())
        {
            // Result blocks until the response arrives, and a status other than 2xx throws, which
            // fails the test.
            client.GetAsync($"http://localhost:8080/{page}.aspx").Result.EnsureSuccessStatusCode();
        }
    }

    // The page answers before its post and insert finish, so its ServiceLog row is waited for.
    static (string, string) LogRow(string reportType)
    {
        // Up to 100 tries, 300 ms apart (about 30 seconds); the sleep sits in the increment, so it
        // runs only after a try that found no row.
        for (int i = 0; i < 100; i++, Thread.Sleep(300))
        {
            using (var connection = Open())
            using (var command = new NpgsqlCommand("select BatchID, Result from ServiceLog where ReportType = $1", connection) { Parameters = { new() { Value = reportType } } })
            using (var reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    return (reader.GetString(0), reader.GetString(1));
                }
            }
        }
        throw new TimeoutException($"no ServiceLog row for {reportType}");
    }

    static int SiteConnections()
    {
        // Established connections anywhere on the machine to remote port 1433 are counted; the
        // tests' own connections go to PostgreSQL's default port, so only the site's show up here.
        return System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(c => c.RemoteEndPoint.Port == 1433 && c.State == System.Net.NetworkInformation.TcpState.Established);
    }

    static void Sql(string sql, params string[] values)
    {
        using (var connection = Open())
        using (var command = new NpgsqlCommand(sql, connection))
        {
            // The Unknown type lets PostgreSQL infer each column's type from the text, so "10" or
            // "00:00:05.25" can fill numeric or time columns, and null is sent as DBNull.
            command.Parameters.AddRange(values.Select(v => new NpgsqlParameter { Value = (object)v ?? DBNull.Value, NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Unknown }).ToArray());
            command.ExecuteNonQuery();
        }
    }

    static NpgsqlConnection Open()
    {
        var connection = new NpgsqlConnection("Host=localhost;Database=zenlania;Username=zalsatro;Password=zalsatro");
        connection.Open();
        return connection;
    }

    static void Shell(string command)
    {
        using (var process = Process.Start(new ProcessStartInfo("bash", ["-c", command]) { WorkingDirectory = Root }))
        {
            process.WaitForExit();
            // A non-zero exit, for example when run/gateway.pid is missing or the kill fails,
            // fails the test.
            Assert.Equal(0, process.ExitCode);
        }
    }
}
