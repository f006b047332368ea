// One class, so that its tests, which all change the latest firmware version, run one at a time.
public class FirmwareTests
{
    static string AddVersion()
    {
        var version = Service.NewId("V");
        // Versions live in lornerex_bin, not lornerex. The object path becomes al/<version>.bin in
        // firmware-bucket, which the signed link below repeats.
        Service.Sql("lornerex_bin", "INSERT INTO firmware (version_no, bucket, object_path) VALUES (@p0, 'firmware-bucket', CONCAT('al/', @p0, '.bin'))", version);
        return version;
    }

    [Fact]
    public void VersionDetailsAreTheLatestVersion()
    {
        AddVersion();
        // The version added last is expected to be the latest, even though its random text need
        // not sort after the first one.
        var latest = AddVersion();
        Assert.Equal(latest, Service.CallAs("GetVersionDetails", "Workshopid", Service.NewId("W")));
    }

    [Fact]
    public void OnlyAnOlderVersionNeedsAnUpdate()
    {
        string older = AddVersion(), latest = AddVersion(), workshop = Service.NewId("W");
        // An older current version is answered with the latest version's name.
        Assert.Equal(latest, Service.CallAs("CheckLatestVersion", "Workshopid", workshop, ("Currentversion", older)));
        Assert.Equal("update not required", Service.CallAs("CheckLatestVersion", "Workshopid", workshop, ("Currentversion", latest)));
    }

    [Fact]
    public void FirmwareFileIsASignedLinkToItsObject()
    {
        var version = AddVersion();
        var link = Service.CallAs("GetFirmwareFile", "Workshopid", Service.NewId("W"), ("Version", version));
        Assert.StartsWith($"https://storage.googleapis.com/firmware-bucket/al/{version}.bin?", link);
        Assert.Contains("X-Goog-Expires=300&", link);
        Assert.Matches("X-Goog-Signature=[0-9a-f]{512}$", link);
        Assert.Equal("fail", Service.CallAs("GetFirmwareFile", "Workshopid", Service.NewId("W"), ("Version", "missing")));
        // A valid token made for another workshop is refused with "fail_token", even with the same
        // IMEI and MAC.
        var othersToken = Service.Token(Service.NewId("W"));
        Assert.Equal("fail_token", Service.Call("GetFirmwareFile", ("Workshopid", Service.NewId("W")), ("Iemi", "IMEI1"), ("Macid", "MAC1"), ("Token", othersToken), ("Version", version)));
    }
}
