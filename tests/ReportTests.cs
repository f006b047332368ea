/// <summary>
/// Calls each report operation as a fresh dealer or workshop, then reads back the single stored row
/// to check that every value lands in its column. Each older operation and its New variant share
/// one theory and differ only in Toolserialno.
/// </summary>
public class ReportTests
{
    [Fact]
    public void SoftwareUpdateIsLogged()
    {
        var dealer = Service.NewId("W");
        Assert.Equal("success", Service.CallAs("InsertSftVer", "Workshopid", dealer, ("Version", "2.1.0"), ("Datetime", "2026-12-13 10:00:00")));
        var row = Assert.Single(Service.Sql("lornerex", "SELECT version_no, device_imei, device_mac, inserted_on FROM sft_update_log WHERE dealer_code = @p0", dealer));
        // IMEI1 and MAC1 come from CallAs. inserted_on reads back as the exact text that was sent,
        // so it is compared as a string.
        Assert.Equal(new object[] { "2.1.0", "IMEI1", "MAC1", "2026-12-13 10:00:00" }, row);
    }

    [Theory, InlineData("SaveFlashingAndDtcReport", null), InlineData("SaveFlashingAndDtcReportNew", "TOOL7")]
    public void FlashingReportIsStored(string operation, string? tool)
    {
        var dealer = Service.NewId("W");
        var values = new List<(string, string)> { ("Vin", "VIN1"), ("Timestamp", "2026-12-13 10:00"), ("Datasetname", "DS1"), ("Ecuname", "ECU1"),
            ("Flashingstatus", "Passed"), ("Tacttime", "42"), ("Dtc", "P0100,P0200") };
        // Only the New operations take Toolserialno. The older ones leave tool_serial NULL, which
        // reads back as DBNull.Value.
        if (tool != null) values.Add(("Toolserialno", tool));
        Assert.Equal("success", Service.CallAs(operation, "Workshopid", dealer, values.ToArray()));
        // The columns are selected in a different order from the query values, for example ecu
        // before dataset and tact_time before flashing_status.
        var row = Assert.Single(Service.Sql("lornerex", "SELECT vin_no, time_stamp, ecu, dataset, tact_time, flashing_status, dtc_codes, tool_serial FROM flashing_report WHERE dealer_code = @p0", dealer));
        Assert.Equal(new object[] { "VIN1", "2026-12-13 10:00", "ECU1", "DS1", "42", "Passed", "P0100,P0200", (object?)tool ?? DBNull.Value }, row);
    }

    [Theory, InlineData("InsertDtc", null), InlineData("InsertDtcNew", "TOOL7")]
    public void DtcReportIsStored(string operation, string? tool)
    {
        var workshop = Service.NewId("W");
        var values = new List<(string, string)> { ("Dtc", "P0300"), ("Ecuname", "ECU1"), ("Vin", "VIN1") };
        if (tool != null) values.Add(("Toolserialno", tool));
        Assert.Equal("success", Service.CallAs(operation, "Workshopid", workshop, values.ToArray()));
        var row = Assert.Single(Service.Sql("lornerex", "SELECT dtc_codes, ecu, vin_no, device_imei, device_mac, tool_serial FROM dtc_report WHERE workshop_code = @p0", workshop));
        Assert.Equal(new object[] { "P0300", "ECU1", "VIN1", "IMEI1", "MAC1", (object?)tool ?? DBNull.Value }, row);
    }
}
