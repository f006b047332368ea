/*
 * FindRoot locates the folder holding run.sh, whose .run subfolder holds the MariaDB socket and
 * the mail and SMS output that SignInTests reads. Call sends a GET with an escaped query and
 * returns the text inside the XML reply. CallAs first fetches a token for the same user, IMEI1 and
 * MAC1, so every CallAs also creates a token.
 */
using System.Xml.Linq;
using MySqlConnector;

// Calls the running service over HTTP as its callers do, and reads and seeds its MariaDB.
static class Service
{
    public static readonly string Run = Path.Combine(FindRoot(), ".run");
    static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:8080/Service1.svc/") };

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "run.sh"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    /// <summary>
    /// For example, prefix "W" plus the first 10 hex digits of a new GUID gives an 11-character id,
    /// so tests don't see each other's rows.
    /// </summary>
    public static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N")[..10];

    public static string Call(string operation, params (string Name, string Value)[] query)
    {
        var uri = operation + "?" + string.Join("&", query.Select(q => q.Name + "=" + Uri.EscapeDataString(q.Value)));
        // Only the values are escaped; the names are sent as written. Result blocks until the
        // reply arrives.
        return XElement.Parse(Http.GetStringAsync(uri).Result).Value;
    }

    public static string Token(string user, string imei = "IMEI1", string mac = "MAC1") =>
        Call("CreateToken", ("Userid", user), ("Iemi", imei), ("Macid", mac), ("Url", "OEM.EXAMPLE"));

    // A call as the token's own user, from its own IMEI and MAC, with the job's other values.
    public static string CallAs(string operation, string userField, string user, params (string, string)[] values) =>
        Call(operation, new[] { (userField, user), ("Iemi", "IMEI1"), ("Macid", "MAC1"), ("Token", Token(user)) }.Concat(values).ToArray());

    public static List<object[]> Sql(string database, string sql, params object[] values)
    {
        using var connection = new MySqlConnection($"Server={Run}/mysqld.sock;Protocol=Unix;User ID=root;Database={database}");
        connection.Open();
        using var command = new MySqlCommand(sql, connection);
        // Values bind in order as @p0, @p1 and so on, matching the placeholders in the tests' SQL.
        for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
        using var reader = command.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }
}
