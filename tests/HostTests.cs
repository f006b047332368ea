/// <summary>
/// Checks that CreateToken answers an empty Userid with "fail_null".
/// </summary>
public class HostTests
{
    [Fact]
    public void EmptyFieldIsRefusedBeforeAnyWork()
    {
        Assert.Equal("fail_null", Service.Call("CreateToken", ("Userid", ""), ("Iemi", "1"), ("Macid", "2"), ("Url", "3")));
    }
}
