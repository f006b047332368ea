/*
 * Checks how the service treats tokens. A token is stored with its user, IMEI, MAC and URL. It is
 * refused with "fail_token" for another user, with "KEYVALFAIL" from another IMEI, and with
 * "Timeout" once it is over an hour old. A valid token reaches tool status and permitted
 * activities.
 */
using System.Security.Cryptography;
using System.Text;

public class TokenTests
{
    [Fact]
    public void TokenLetsItsUserAskForToolStatus()
    {
        string workshop = Service.NewId("W"), active = Service.NewId("T"), inactive = Service.NewId("T");
        Service.Sql("lornerex", "INSERT INTO tool (serial_no, active) VALUES (@p0, 1), (@p1, 0)", active, inactive);

        Assert.Equal("Active", Service.CallAs("GetStatusOfTool", "Workshopid", workshop, ("Toolserialno", active)));
        Assert.Equal("Inactive", Service.CallAs("GetStatusOfTool", "Workshopid", workshop, ("Toolserialno", inactive)));
        Assert.Equal("Tool serial no. is not present", Service.CallAs("GetStatusOfTool", "Workshopid", workshop, ("Toolserialno", "missing")));
    }

    [Fact]
    public void TokenIsStoredWithItsCaller()
    {
        string workshop = Service.NewId("W");
        Service.Token(workshop, "IMEI9", "MAC9");
        // One CreateToken call for a fresh user leaves exactly one elite_token row, holding the
        // IMEI, MAC and Url that were passed in.
        var row = Assert.Single(Service.Sql("lornerex", "SELECT imei, mac, url_name FROM elite_token WHERE user_code = @p0", workshop));
        Assert.Equal(new object[] { "IMEI9", "MAC9", "OEM.EXAMPLE" }, row);
    }

    [Fact]
    public void TokenOfAnotherUserIsRefused()
    {
        var token = Service.Token(Service.NewId("W"));
        Assert.Equal("fail_token", Service.Call("GetPermittedActivities", ("Workshopid", Service.NewId("W")), ("Iemi", "IMEI1"), ("Macid", "MAC1"), ("Token", token)));
    }

    [Fact]
    public void TokenFromAnotherImeiFailsTheKeyCheck()
    {
        string workshop = Service.NewId("W");
        var token = Service.Token(workshop, "IMEI1");
        // The token was made for IMEI1, so calling from IMEI2 fails even with the right user and
        // MAC.
        Assert.Equal("KEYVALFAIL", Service.Call("GetPermittedActivities", ("Workshopid", workshop), ("Iemi", "IMEI2"), ("Macid", "MAC1"), ("Token", token)));
    }

    [Fact]
    public void PermittedActivitiesAreTheWorkshops()
    {
        string workshop = Service.NewId("W");
        Assert.Equal("Workshop id is not present", Service.CallAs("GetPermittedActivities", "Workshopid", workshop));
        // Activities come from the workshop row. Without that row the reply is a fixed message
        // rather than an empty list.
        Service.Sql("lornerex", "INSERT INTO workshop (workshop_code, activities) VALUES (@p0, 'DTC,Adjustment')", workshop);
        Assert.Equal("DTC,Adjustment", Service.CallAs("GetPermittedActivities", "Workshopid", workshop));
    }

    [Fact]
    public void TokenTimesOutAfterAnHour()
    {
        string workshop = Service.NewId("W");
        var made = DateTime.Now.AddMinutes(-61).ToString("yyyy-MM-dd HH:mm:ss");
        using var des = DES.Create();
        des.Key = Encoding.UTF8.GetBytes("abcdefgh");
        // The token is built by hand as Base64 of DES-CBC over "user,url,guid,time", so its time
        // can sit 61 minutes back. The "Timeout" answer shows the service reads this layout.
        var token = Convert.ToBase64String(des.EncryptCbc(Encoding.UTF8.GetBytes($"{workshop},OEM.EXAMPLE,{Guid.NewGuid()},{made}"), Encoding.UTF8.GetBytes("hgfedcba")));
        Assert.Equal("Timeout", Service.Call("GetPermittedActivities", ("Workshopid", workshop), ("Iemi", "IMEI1"), ("Macid", "MAC1"), ("Token", token)));
    }
}
