/// <summary>
/// Seeds two datasets under a fresh ECU name and checks the three dataset operations. The workshop
/// lookup returns every dataset of the ECU, the employee lookup returns only those linked to that
/// employee in dataset_employee, and the download returns a signed storage link. Anything unmatched
/// answers "fail".
/// </summary>
public class DatasetTests
{
    static (string Ecu, string First, string Second) Seed()
    {
        string ecu = Service.NewId("E"), first = ecu + "-A", second = ecu + "-B";
        // @p2 fills the ecu column of both rows, so both datasets share the ECU. Their names end
        // in -A and -B, and the expected reply lists them comma-separated in that order.
        Service.Sql("lornerex", "INSERT INTO dataset (dataset, ecu) VALUES (@p0, @p2), (@p1, @p2)", first, second, ecu);
        return (ecu, first, second);
    }

    [Fact]
    public void WorkshopGetsEveryDatasetOfTheEcu()
    {
        var (ecu, first, second) = Seed();
        Assert.Equal(first + "," + second, Service.CallAs("GetDatasetNameForWorkshop", "Workshopid", Service.NewId("W"), ("Ecuname", ecu)));
        Assert.Equal("fail", Service.CallAs("GetDatasetNameForWorkshop", "Workshopid", Service.NewId("W"), ("Ecuname", "missing")));
    }

    [Fact]
    public void EmployeeGetsOnlyTheDatasetsForThem()
    {
        var (ecu, _, second) = Seed();
        var employee = Service.NewId("P");
        Service.Sql("lornerex", "INSERT INTO dataset_employee (dataset, employee_code) VALUES (@p0, @p1)", second, employee);
        Assert.Equal(second, Service.CallAs("GetDatasetNameForEmployee", "Employeeid", employee, ("Ecuname", ecu)));
        Assert.Equal("fail", Service.CallAs("GetDatasetNameForEmployee", "Employeeid", Service.NewId("P"), ("Ecuname", ecu)));
    }

    [Fact]
    public void DatasetFileIsASignedLinkToItsObject()
    {
        var (_, first, _) = Seed();
        Service.Sql("lornerex", "INSERT INTO dataset_file (dataset, file_name, bucket, object_path) VALUES (@p0, 'main.hex', 'dataset-bucket', CONCAT(@p0, '/main.hex'))", first);
        var workshop = Service.NewId("W");
        var link = Service.CallAs("DownloadDatasetFile", "Workshopid", workshop, ("Datasetname", first), ("Filename", "main.hex"));
        Assert.StartsWith($"https://storage.googleapis.com/dataset-bucket/{first}/main.hex?", link);
        Assert.Contains("X-Goog-Expires=300&", link);
        // 512 hex digits make a 256-byte signature, and the link is valid for 300 seconds.
        Assert.Matches("X-Goog-Signature=[0-9a-f]{512}$", link);
        Assert.Equal("fail", Service.CallAs("DownloadDatasetFile", "Workshopid", workshop, ("Datasetname", first), ("Filename", "other.hex")));
    }
}
