/*
 * Declares the service's HTTP contract for WCF. Every operation is a WebGet, so callers reach it
 * with a GET request whose query-string keys are exactly these parameter names. Each operation
 * returns one string, which WCF wraps in an XML element, and the tests read the text inside it.
 * CreateToken issues the token. Every other operation takes that token together with the caller's
 * Iemi and Macid, and the tests show the token is refused for another user, for another IMEI, or
 * once it is over an hour old. Renaming a parameter changes the key callers must send.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace LorneRex
{
    [ServiceContract]
    public interface IService1
    {
        /// <summary>
        /// Url, Iemi and Macid are stored with the token, and an empty Userid is answered
        /// "fail_null".
        /// </summary>
        [OperationContract, WebGet]
        string CreateToken(string Userid, string Iemi, string Macid, string Url);

        [OperationContract, WebGet]
        string AuthenticateDealer(string Workshopid, string Iemi, string Macid, string Token);

        [OperationContract, WebGet]
        string ForgetPassword(string Workshopid, string Iemi, string Macid, string Token);

        [OperationContract, WebGet]
        string ValidateDealerPassword(string Workshopid, string Password, string Iemi, string Macid, string Token);

        [OperationContract, WebGet]
        string AuthenticateEmployee(string Employeeid, string Iemi, string Macid, string Token);

        [OperationContract, WebGet]
        string GetPasswordEmployee(string Employeeid, string Iemi, string Macid, string Token);

        [OperationContract, WebGet]
        string ValidatePasswordEmployee(string Employeeid, string Password, string Iemi, string Macid, string Token);

        [OperationContract, WebGet]
        string GetVersionDetails(string Workshopid, string Iemi, string Macid, string Token);

        /// <summary>
        /// Answers with the latest version's name when Currentversion is older, and with "update
        /// not required" when it is the latest.
        /// </summary>
        [OperationContract, WebGet]
        string CheckLatestVersion(string Workshopid, string Iemi, string Macid, string Token, string Currentversion);

        [OperationContract, WebGet]
        string GetFirmwareFile(string Workshopid, string Iemi, string Macid, string Token, string Version);

        [OperationContract, WebGet]
        string GetStatusOfTool(string Workshopid, string Iemi, string Macid, string Token, string Toolserialno);

        [OperationContract, WebGet]
        string GetPermittedActivities(string Workshopid, string Iemi, string Macid, string Token);

        /// <summary>
        /// A tool accepts up to two distinct IMEI numbers. Repeating an IMEI that is already
        /// assigned succeeds, and a third IMEI is refused.
        /// </summary>
        [OperationContract, WebGet]
        string AssignToolToWorkshop(string Workshopid, string Iemi, string Macid, string Token, string Toolserialno);

        [OperationContract, WebGet]
        string InsertSftVer(string Workshopid, string Version, string Iemi, string Macid, string Token, string Datetime);

        [OperationContract, WebGet]
        string GetDatasetNameForWorkshop(string Workshopid, string Iemi, string Macid, string Token, string Ecuname);

        [OperationContract, WebGet]
        string GetDatasetNameForEmployee(string Employeeid, string Iemi, string Macid, string Token, string Ecuname);

        [OperationContract, WebGet]
        string DownloadDatasetFile(string Workshopid, string Iemi, string Macid, string Token, string Datasetname, string Filename);

        [OperationContract, WebGet]
        string SaveFlashingAndDtcReport(string Workshopid, string Iemi, string Macid, string Token, string Vin, string Timestamp, string Datasetname, string Ecuname, string Flashingstatus, string Tacttime, string Dtc);

        /// <summary>
        /// Like SaveFlashingAndDtcReport, but it also stores Toolserialno; the older operation
        /// leaves the tool column null, as InsertDtc does next to InsertDtcNew.
        /// </summary>
        [OperationContract, WebGet]
        string SaveFlashingAndDtcReportNew(string Workshopid, string Iemi, string Macid, string Token, string Vin, string Timestamp, string Datasetname, string Ecuname, string Flashingstatus, string Tacttime, string Dtc, string Toolserialno);

        [OperationContract, WebGet]
        string InsertDtc(string Workshopid, string Dtc, string Ecuname, string Vin, string Iemi, string Macid, string Token);

        [OperationContract, WebGet]
        string InsertDtcNew(string Workshopid, string Dtc, string Ecuname, string Vin, string Iemi, string Macid, string Token, string Toolserialno);
    }
}
