/// <summary>
/// Checks AssignToolToWorkshop. A known tool takes up to two distinct IMEI numbers for the
/// workshop, an unknown serial is refused, and a database error comes back as the exception's text.
/// </summary>
public class ToolAssignmentTests
{
    /// <summary>
    /// Each call gets a new token for the same workshop and IMEI, so the token check passes
    /// whichever IMEI is used.
    /// </summary>
    static string Assign(string workshop, string imei, string tool) =>
        Service.Call("AssignToolToWorkshop", ("Workshopid", workshop), ("Iemi", imei), ("Macid", "MAC1"),
            ("Token", Service.Token(workshop, imei)), ("Toolserialno", tool));

    [Fact]
    public void ToolTakesTwoImeiNumbersAndRefusesAThird()
    {
        string workshop = Service.NewId("W"), tool = Service.NewId("T");
        Service.Sql("lornerex", "INSERT INTO tool (serial_no) VALUES (@p0)", tool);

        Assert.Equal("success", Assign(workshop, "IMEI1", tool));
        Assert.Equal("success", Assign(workshop, "IMEI1", tool));
        Assert.Equal("success", Assign(workshop, "IMEI2", tool));
        Assert.Equal("success", Assign(workshop, "IMEI1", tool));
        Assert.Equal("Two IMEI numbers are already assigned to the tool.", Assign(workshop, "IMEI3", tool));

        Assert.Equal(new object[] { "IMEI1", "IMEI2", workshop }, Assert.Single(Service.Sql("lornerex", "SELECT imei1, imei2, workshop FROM tool WHERE serial_no = @p0", tool)));
        // Assigning a tool is enough to give the workshop this activity list, even though it has
        // no workshop row.
        Assert.Equal("Dataset Flashing,Adjustment,Test Actuators,DTC", Service.CallAs("GetPermittedActivities", "Workshopid", workshop));
    }

    [Fact]
    public void UnknownToolIsRefused()
    {
        Assert.Equal("Tool serial number is not present.", Assign(Service.NewId("W"), "IMEI1", Service.NewId("T")));
    }

    [Fact]
    public void DatabaseErrorReachesTheServiceAsASqlException()
    {
        // 51 characters are too long for tool_serial_no, so the database error surfaces in the
        // service as a SqlException whose text is returned.
        var answer = Assign(Service.NewId("W"), "IMEI1", new string('T', 51));
        Assert.StartsWith("System.Data.SqlClient.SqlException", answer);
        Assert.Contains("Data too long for column 'tool_serial_no'", answer);
    }
}
