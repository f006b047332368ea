/*
 * Runs a WCF service that answers client devices with plain status strings instead of exceptions.
 * A client first calls CreateToken, which stores a fresh GUID against its id, IMEI, MAC and Url
 * and returns those values plus a timestamp, DES-encrypted and Base64-encoded. Every other
 * operation decrypts the token with Decode and checks that its first field is the caller's id and
 * its second is the fixed literal. It then calls Security_Chk, which rejects tokens older than 60
 * minutes and looks up the GUID, IMEI and id row. After that, the operation runs stored procedures
 * on one of two configured databases, sends one-time passwords by SMS and email, or signs
 * five-minute Cloud Storage download links. The only state shared between calls is the static
 * random generator; each call opens and disposes its own SqlConnection.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.ServiceModel;
using System.Text;
using System.Net;
using System.IO;
using System.ServiceModel.Channels;
using System.Collections.Specialized;
using System.Web;
using System.Web.Hosting;
using System.Security.Cryptography;
using System.Configuration;
using System.Globalization;
using System.Net.Mail;
using System.Data.SqlClient;
using System.Data;
using Google.Cloud.Storage.V1;
using Google.Apis.Auth.OAuth2;

namespace LorneRex
{
    /// <summary>
    /// Holds no per-request fields, so instances can be created per call. Callers must compare the
    /// returned strings exactly as written here, including their spelling, capitalisation and
    /// trailing spaces. Two connection strings are read from app settings: str_url for dealer,
    /// employee, token, tool and report data, and str_url_bin for firmware versions and firmware
    /// links.
    /// </summary>
    public class Service1 : IService1
    {
        /// <summary>
        /// Cryptographic generator created once and shared by every NextIndex call across all
        /// requests. It is the only static mutable object in the class.
        /// </summary>
        private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
        /// <summary>
        /// Activates a dealer the first time. If the dealer's flag is 1 and no password is stored
        /// yet, it makes a six-character password and texts it (India only). It emails the password
        /// and saves it only after both deliveries succeed. It returns "Already authenticated.Use
        /// the password to login" when a password already exists. It returns an empty string when
        /// the flag isn't 1 or when the SMS or the email fails.
        /// </summary>
        public string AuthenticateDealer(string Workshopid,string Iemi,string Macid,string Token)
        {
            // Only the id is checked up front. A null or empty Token still reaches Decode, which
            // returns "fail_ex"; that single field won't equal a normal id, so the method ends
            // with fail_token.
            if (Workshopid == null || Workshopid == "")
            {
                return "fail_null";
            }
            string returnvalue = "";
            string[] tokenvalue;
            string wkcountry = "";
            try
            {
                // The decrypted token is "id,Url,GUID,creation time", as built by CreateToken. A
                // token that decrypts to fewer than four fields throws IndexOutOfRangeException at
                // tokenvalue[1] or inside the Security_Chk argument list, and the catch turns that
                // into fail_ex.
                tokenvalue = Decode(Token).Trim().Split(',');
                if (tokenvalue[0].Equals(Workshopid) && tokenvalue[1].Equals("OEM.EXAMPLE"))
                {
                    // The time field goes in as Dat and the GUID as key. Security_Chk returns
                    // Timeout, KEYVALFAIL or KEYVALOK, or throws if the time text can't be parsed,
                    // which the surrounding catch reports as fail_ex.
                    string secretkey= Security_Chk(Workshopid, Iemi, Macid, tokenvalue[3],tokenvalue[2],Token);
                    if (secretkey == "Timeout")
                    {
                        returnvalue = "Timeout";
                    }
                    else if (secretkey == "KEYVALFAIL")
                    {
                        returnvalue = "KEYVALFAIL";
                    }
                    else if (secretkey == "KEYVALOK")
                    {
                        using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url"]))
                        {
                            string dealeremail = "";
                            string dealermobileno = "";
                            int authenticated = 0;
                            string outp = "";

                            // GetDealerDetails is read by column position: 0 is an integer
                            // activation flag, 2 the email, 3 the mobile number and 5 the country;
                            // columns 1 and 4 are not used. If several rows come back, the loop
                            // keeps the values of the last one. A NULL in any of these columns
                            // makes GetInt32 or GetString throw, which ends as fail_ex.
                            SqlCommand cmd = new SqlCommand("GetDealerDetails", con);
                            con.Open();

                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@Dealerid", Workshopid);
                            using (SqlDataReader Reader = cmd.ExecuteReader())
                            {
                                if (Reader.HasRows)
                                {  
                              
                                    while (Reader.Read())
                                    {
                                        authenticated = Reader.GetInt32(0);
                                        dealeremail = Reader.GetString(2);
                                        dealermobileno = Reader.GetString(3);
                                        wkcountry = Reader.GetString(5);
                                    }
                                    // The reader must be closed before cmd1 runs on the same
                                    // connection. Unless the connection string enables multiple
                                    // active result sets, a second ExecuteReader while this one is
                                    // open throws InvalidOperationException.
                                    Reader.Close();
                                    // Any flag value other than 1 skips all remaining steps and
                                    // leaves returnvalue as the empty string, which is what the
                                    // caller receives.
                                    if (authenticated == 1)
                                    {
                                        SqlCommand cmd1 = new SqlCommand("DealerCheckAuthenticate", con);
                                        cmd1.CommandType = CommandType.StoredProcedure;

                                        cmd1.Parameters.AddWithValue("@Dealerid", Workshopid);

                                        using (SqlDataReader Reader1 = cmd1.ExecuteReader())
                                        {
                                            
                                            // Any row here means a password was stored earlier, so
                                            // no new one is made; the row's content is not read.
                                            if (Reader1.HasRows)
                                            {
                                                while (Reader1.Read())
                                                {
                                                    returnvalue = "Already authenticated.Use the password to login";
                                                }

                                                Reader1.Close();
                                            }
                                            else
                                            {
                                                Reader1.Close();
                                                // Six characters from the 32-symbol alphabet give
                                                // 32^6 = 1,073,741,824 possible passwords.
                                                // RandomString never produces whitespace, so Trim
                                                // changes nothing.
                                                string generatepassword = RandomString(6).Trim();

                                                // The country test trims and upper-cases, so " India
                                                // " and "INDIA" both match. For any other country no
                                                // SMS is sent and outp stays "", which passes the
                                                // "Authorization failed" test below.
                                                if(wkcountry.Trim().ToUpper() == "INDIA")
                                                {
                                                    outp = GetOtp(generatepassword, dealermobileno);
                                                }


                                                // The email is sent for every country, so Indian
                                                // dealers get the same password by both SMS and
                                                // email.
                                                int result = sendmail(dealeremail, generatepassword);
                                                // The password is saved only when the SMS response
                                                // text lacks "Authorization failed" and sendmail
                                                // returned 1. If either check fails, nothing is
                                                // stored and returnvalue stays "".
                                                if (!outp.Contains("Authorization failed") && result == 1)
                                                {

                                                    SqlCommand cmd2 = new SqlCommand("InsertDealerPasswordDetails", con);
                                                    cmd2.CommandType = CommandType.StoredProcedure;

                                                    cmd2.Parameters.AddWithValue("@Password", generatepassword);
                                                    cmd2.Parameters.AddWithValue("@Dealerid", Workshopid);

                                                    // ExecuteNonQuery returns the number of rows
                                                    // affected, so "success" needs at least one row
                                                    // written by InsertDealerPasswordDetails.
                                                    if (cmd2.ExecuteNonQuery() > 0)
                                                    {
                                                        returnvalue = "success";
                                                    }
                                                    else
                                                    {
                                                        returnvalue = "fail";
                                                    }

                                                    con.Close();

                                                } 
                                            }
                                        }
                                    }

                                }
                                else
                                {
                                    // Reached when GetDealerDetails returns no rows for this id;
                                    // callers match this exact text.
                                    returnvalue = "Dealer deatails not found";
                                }

                            }

                        }

                    }
                    else
                    {
                        // Security_Chk has no return value besides its three named results; this
                        // branch keeps the same fallback that the other operations use.
                        returnvalue = "fail";
                    }
                }
                else
                {
                    returnvalue = "fail_token";
                }

            }
            catch (Exception ex)
            {
                // Database, parsing and delivery errors all collapse into fail_ex; the exception
                // detail is not returned or logged here.
                returnvalue = "fail_ex";
            }
            return returnvalue;
        }

        /// <summary>
        /// Sends the password in an HTML email over SMTP with SSL. The host and port come from app
        /// settings. Returns 1 after SmtpClient.Send completes. Returns 0 on any exception, for
        /// example a missing or non-numeric str_smtp_port (int.Parse throws), a malformed recipient
        /// address, or an SMTP failure. The using blocks dispose the client and the message on
        /// every path.
        /// </summary>
        public int sendmail(String email, String password)
        {
            try
            {
                using (SmtpClient smtp = new SmtpClient(ConfigurationManager.AppSettings["str_smtp_host"], int.Parse(ConfigurationManager.AppSettings["str_smtp_port"])))
                {
                    smtp.Credentials = new NetworkCredential("license@northwind-diagnostics.example", "<SMTP_PASSWORD>"); 
                    smtp.EnableSsl = true;

                    using (MailMessage msg = new MailMessage())
                    {
                        msg.From = new MailAddress("license@northwind-diagnostics.example");
                        msg.Subject = "VCI Installer OTP";
                        // The body uses <br> for line breaks, which only render because IsBodyHtml
                        // is set below. The password is trimmed before it is inserted.
                        msg.Body = "Dear Sir/Madam,"
                                      + "<br>The Password for your VCI software login is < " + password.Trim() + ">."
                                      + "<br>Please do not share this Password with anyone."
                                      + "<br>This is a system-generated mail. Please do not reply to it. "
                                      + "<br><br>With Regards,"
                                      + "<br>Northwind Diagnostics";

                        msg.IsBodyHtml = true;

                        // MailAddress throws FormatException for a malformed or empty address,
                        // which the catch turns into 0.
                        msg.To.Add(new MailAddress(email));

                        smtp.Send(msg);
                        return 1;

                    }
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the latest firmware version string from the str_url_bin database. Unlike
        /// AuthenticateDealer, all four inputs are required up front, so a missing Token gives
        /// fail_null rather than fail_token.
        /// </summary>
        public string GetVersionDetails(string Workshopid, string Iemi, string Macid, string Token)
        {
            if (Workshopid == null || Workshopid == "" || Iemi == null || Iemi == "" || Macid == null || Macid == "" || Token == null || Token == "")
            {
                return "fail_null";
            }
            string returnvalue = "";
            try
            {
                string[] tokenvalue;

                tokenvalue = Decode(Token).Trim().Split(',');
                if (tokenvalue[0].Equals(Workshopid) && tokenvalue[1].Equals("OEM.EXAMPLE"))
                {
                    string secretkey = Security_Chk(Workshopid, Iemi, Macid, tokenvalue[3], tokenvalue[2], Token);
                    if (secretkey == "Timeout")
                    {
                        returnvalue = "Timeout";
                    }
                    else if (secretkey == "KEYVALFAIL")
                    {
                        returnvalue = "KEYVALFAIL";
                    }
                    else if (secretkey == "KEYVALOK")
                    {
                        using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url_bin"]))
                        {
                            // GetAlLatestFirmwareVersion takes no parameters; the answer does not
                            // depend on the caller beyond passing the token check.
                            SqlCommand cmd = new SqlCommand("GetAlLatestFirmwareVersion", con);
                            cmd.CommandType = CommandType.StoredProcedure;
                            con.Open();
                            using (SqlDataReader Reader = cmd.ExecuteReader())
                            {
                                if (Reader.HasRows)
                                {
                                    // Column 0 of the last row is returned as it is. No rows gives
                                    // "fail".
                                    while (Reader.Read())
                                    {
                                        returnvalue = Reader.GetString(0);
                                    }
                                }
                                else
                                {
                                    returnvalue = "fail";
                                }

                            }

                        }
                    }
                }
                else
                {
                    returnvalue = "fail_token";
                }

            }
            catch (Exception ex)
            {

                // Returns straight away on any exception; the using blocks still dispose the
                // reader and the connection.
                return "fail_ex";
            }
            return returnvalue;
        }

        /// <summary>
        /// Resends the dealer's stored password, with a per-device lockout. The method needs the
        /// activation flag to be 1 and a stored password to exist. It then checks the lock record
        /// for this id, IMEI and MAC, and may refuse with "otp_lock,&lt;minutes left&gt;" or set a
        /// new lock and return "otp_lock ". Otherwise it sends the stored password by SMS (India
        /// only) and email, and records the request time for the device. Exceptions are returned as
        /// their message text.
        /// </summary>
        public string ForgetPassword(string Workshopid, string Iemi, string Macid, string Token)
        {
            // These defaults matter only when DealerOtpLock returns no rows. In that case the lock
            // and count checks are skipped entirely and locked stays 0.
            int locked = 0;
            DateTime LockTime = DateTime.Now;
            string returnvalue = "";
            int count = 0;
    
            try
            {
                string outp = "";
                string wkcountry = "";
                string passworddb = "";
                string[] tokenvalue;

                // There is no null guard in this method. A null Token becomes "fail_ex" in Decode,
                // and a null Workshopid makes Equals return false, so both end with an empty
                // returnvalue from the token branch, because this method sets no fail_token.
                tokenvalue = Decode(Token).Trim().Split(',');
                if (tokenvalue[0].Equals(Workshopid) && tokenvalue[1].Equals("OEM.EXAMPLE"))
                {
                    string secretkey = Security_Chk(Workshopid, Iemi, Macid, tokenvalue[3], tokenvalue[2], Token);
                    if (secretkey == "Timeout")
                    {
                        returnvalue = "Timeout";
                    }
                    else if (secretkey == "KEYVALFAIL")
                    {
                        returnvalue = "KEYVALFAIL";
                    }
                    else if (secretkey == "KEYVALOK")
                    {
                        using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url"]))
                        {
                            string dealeremail = "";
                            string dealermobileno = "";
                            int isAuthenticated = 0;

                            SqlCommand cmd = new SqlCommand("GetDealerDetails", con);
                            con.Open();

                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@Dealerid", Workshopid);
                            using (SqlDataReader Reader = cmd.ExecuteReader())
                            {
                                if (Reader.HasRows)
                                {
                                    while (Reader.Read())
                                    {
                                        isAuthenticated = Reader.GetInt32(0);
                                        dealeremail = Reader.GetString(2);
                                        dealermobileno = Reader.GetString(3);
                                        wkcountry = Reader.GetString(5);
                                    }
                                    Reader.Close();
                                    if (isAuthenticated == 1)
                                    {
                                        SqlCommand cmd1 = new SqlCommand("DealerCheckAuthenticate", con);
                                        cmd1.CommandType = CommandType.StoredProcedure;

                                        cmd1.Parameters.AddWithValue("@Dealerid", Workshopid);

                                        using (SqlDataReader Reader1 = cmd1.ExecuteReader())
                                        {

                                            if (Reader1.HasRows)
                                            {
                                                while (Reader1.Read())
                                                {
                                                    // Column 0 of CheckAuthenticate's row is the stored
                                                    // password, which is sent again unchanged; no new
                                                    // password is generated here.
                                                    passworddb = Reader1.GetString(0);
                                                }

                                                Reader1.Close();


                                                // DealerOtpLock returns a lock flag (int, column 0)
                                                // and a lock time (datetime, column 1) for the id,
                                                // IMEI and MAC triple. The last row wins.
                                                SqlCommand cmd2 = new SqlCommand("DealerOtpLock", con);
                                                cmd2.CommandType = CommandType.StoredProcedure;
                                                cmd2.Parameters.AddWithValue("@Id", Workshopid);
                                                cmd2.Parameters.AddWithValue("@Imei", Iemi);
                                                cmd2.Parameters.AddWithValue("@MacId", Macid);

                                                // With no lock row the method goes straight to
                                                // sending, without reading or checking any count.
                                                using (SqlDataReader Reader2 = cmd2.ExecuteReader())
                                                {
                                                    if (Reader2.HasRows)
                                                    {
                                                        while (Reader2.Read())
                                                        {
                                                            locked = Reader2.GetInt32(0);
                                                            LockTime = Reader2.GetDateTime(1);
                                                        }
                                                        Reader2.Close();
                                                        DateTime dat = DateTime.Now;
                                                        // Formatting and parsing the time again drops the
                                                        // fractional seconds. The "/" and "tt" in the format
                                                        // follow the server's current culture, while parsing
                                                        // uses en-US. If the two differ, ParseExact throws
                                                        // and the caller gets the exception message.
                                                        string LoginTime = dat.ToString("MM/dd/yyyy hh:mm:ss tt");
                                                        DateTime TimeNow = DateTime.ParseExact(LoginTime, "MM/dd/yyyy hh:mm:ss tt", new CultureInfo("en-US"));
                                                        TimeSpan ts = TimeNow.Subtract(LockTime);
                                                        // Minutes since the lock time, rounded to the
                                                        // nearest whole minute. For example, a lock set 12
                                                        // minutes 40 seconds ago gives 13.
                                                        double minutes = Math.Round(ts.TotalMinutes);
                                                        // Example: with str_lock_timeOut_in_min set to 30,
                                                        // locked = 1 and minutes = 13, the method returns
                                                        // "otp_lock,17". Once minutes reaches 30, or when
                                                        // locked is 0, it moves on to the request count. The
                                                        // setting must parse as a double in the current
                                                        // culture, or the exception message is returned.
                                                        if (locked == 1 && minutes < double.Parse(ConfigurationManager.AppSettings["str_lock_timeOut_in_min"]))
                                                        {
                                                            double minutesLeft = double.Parse(ConfigurationManager.AppSettings["str_lock_timeOut_in_min"]) - minutes;
                                                            // Returning from inside the using blocks still
                                                            // disposes the reader and the connection.
                                                            return "otp_lock," + minutesLeft.ToString();
                                                        }
                                                        else
                                                        {
                                                            // DealerOtpCount receives the same id, IMEI and MAC
                                                            // triple plus the truncated current time, and
                                                            // returns one integer count in column 0.
                                                            SqlCommand cmd3 = new SqlCommand("DealerOtpCount", con);
                                                            cmd3.CommandType = CommandType.StoredProcedure;
                                                            cmd3.Parameters.AddWithValue("@Id", Workshopid);
                                                            cmd3.Parameters.AddWithValue("@Imei", Iemi);
                                                            cmd3.Parameters.AddWithValue("@MacId", Macid);
                                                            cmd3.Parameters.AddWithValue("@dateTime", TimeNow);

                                                            using (SqlDataReader Reader3 = cmd3.ExecuteReader())
                                                            {
                                                                if (Reader3.HasRows)
                                                                {
                                                                    while (Reader3.Read())
                                                                    {
                                                                        count = Reader3.GetInt32(0);
                                                                    }
                                                                    Reader3.Close();

                                                                    // At a count of 5 or more, UpdateDealerOtpLock marks
                                                                    // the triple as locked and the method returns
                                                                    // "otp_lock " with a trailing space and no minutes.
                                                                    // Nothing is sent on this request. A count of 4, or
                                                                    // no count row, falls through to sending.
                                                                    if (count >= 5)
                                                                    {
                                                                        SqlCommand cmd4 = new SqlCommand("UpdateDealerOtpLock", con);
                                                                        cmd4.CommandType = CommandType.StoredProcedure;
                                                                        cmd4.Parameters.AddWithValue("@Id", Workshopid);
                                                                        cmd4.Parameters.AddWithValue("@Imei", Iemi);
                                                                        cmd4.Parameters.AddWithValue("@MacId", Macid);
                                                                        cmd4.ExecuteNonQuery();
                                                                        con.Close();
                                                                        return "otp_lock ";

                                                                    }
                                                                }
                                                            }
                                                        }

                                                    }
                                                }

                                                // Reached when there is no lock row, an expired or
                                                // cleared lock, or a count below 5. The SMS and the
                                                // email carry the password already stored in the
                                                // database.
                                                if (wkcountry.Trim().ToUpper() == "INDIA")
                                                {
                                                     outp = GetOtp(passworddb, dealermobileno);
                                                }
                                               
                                                int result = sendmail(dealeremail, passworddb);

                                                // Same delivery gate as in AuthenticateDealer. If
                                                // the SMS or the email fails, nothing is recorded
                                                // and returnvalue stays "".
                                                if (!outp.Contains("Authorization failed") && result == 1)
                                                {

                                                    // The stored procedure named WorkshopId is used only
                                                    // to test whether a record exists for this id, IMEI
                                                    // and MAC. Any row leads to UpdateOtp; no row leads
                                                    // to InsertDealerData. Both write the truncated
                                                    // current time, keyed by the same triple that
                                                    // DealerOtpLock and DealerOtpCount receive.
                                                    SqlCommand cmd5 = new SqlCommand("WorkshopId", con);
                                                    cmd5.CommandType = CommandType.StoredProcedure;
                                                    cmd5.Parameters.AddWithValue("@Id", Workshopid);
                                                    cmd5.Parameters.AddWithValue("@Imei", Iemi);
                                                    cmd5.Parameters.AddWithValue("@MacId", Macid);
                                                    using (SqlDataReader Reader2 = cmd5.ExecuteReader())
                                                    {
                                                        // The time is computed again, with the same
                                                        // truncation and the same culture requirement as the
                                                        // lock check above.
                                                        DateTime dat = DateTime.Now;
                                                        string LoginTimeNow = dat.ToString("MM/dd/yyyy hh:mm:ss tt");
                                                        DateTime TimeNow = DateTime.ParseExact(LoginTimeNow, "MM/dd/yyyy hh:mm:ss tt", new CultureInfo("en-US"));
                                                        if (Reader2.HasRows)
                                                        {
                                                            
                                                            // Closed before cmd6 runs, because the connection
                                                            // allows only one open reader.
                                                            Reader2.Close();
                                                            SqlCommand cmd6 = new SqlCommand("UpdateOtp", con);
                                                            cmd6.CommandType = CommandType.StoredProcedure;
                                                            cmd6.Parameters.AddWithValue("@LoginTime", TimeNow);
                                                            cmd6.Parameters.AddWithValue("@Imei", Iemi);
                                                            cmd6.Parameters.AddWithValue("@MacId", Macid);
                                                            cmd6.Parameters.AddWithValue("@Id", Workshopid);
                                                            int res = cmd6.ExecuteNonQuery();
                                                            con.Close();
                                                            if (res > 0)
                                                            {
                                                                returnvalue = "success";
                                                            }
                                                            else
                                                            {
                                                                returnvalue = "fail";
                                                            }

                                                        }
                                                        else
                                                        {
                                                            Reader2.Close();
                                                            SqlCommand cmd7 = new SqlCommand("InsertDealerData", con);
                                                            cmd7.CommandType = CommandType.StoredProcedure;
                                                            cmd7.Parameters.AddWithValue("@LoginTime", TimeNow);
                                                            cmd7.Parameters.AddWithValue("@Imei", Iemi);
                                                            cmd7.Parameters.AddWithValue("@MacId", Macid);
                                                            cmd7.Parameters.AddWithValue("@Id", Workshopid);
                                                            int res = cmd7.ExecuteNonQuery();
                                                            con.Close();
                                                            if (res > 0)
                                                            {
                                                                returnvalue = "success";
                                                            }
                                                            else
                                                            {
                                                                returnvalue = "fail";
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Reached when the activation flag is 1 but no
                                                // password has been stored, that is, when
                                                // AuthenticateDealer has not completed for this
                                                // dealer.
                                                returnvalue = "Workshop details is not authenticated";
                                            }
                                        }
                                    }

                                }
                                else
                                {
                                    // Reached when GetDealerDetails returns no rows.
                                    returnvalue = "Workshop details is not present";
                                }

                            }

                        }
                        
                    }
                    
                }
                
            }
            catch (Exception ex)
            {
                // Unlike most operations here, this one returns the exception's own message, so
                // callers can receive arbitrary text such as SQL Server or parsing error messages.
                returnvalue = ex.Message;
            }

            return returnvalue;
        }

        /// <summary>
        /// Checks a password entered on the device against the stored dealer password. There is no
        /// null guard. A null or bad Token ends as fail_token through Decode's "fail_ex" result. A
        /// null Password never equals a stored string, so it returns "fail".
        /// </summary>
        public string ValidateDealerPassword(string Workshopid, string Password, string Iemi, string Macid, string Token)
        {
            string returnvalue = "";
            try
            {
                string[] tokenvalue;
                tokenvalue = Decode(Token).Trim().Split(',');
                if (tokenvalue[0].Equals(Workshopid) && tokenvalue[1].Equals("OEM.EXAMPLE"))
                {
                    string secretkey = Security_Chk(Workshopid, Iemi, Macid, tokenvalue[3], tokenvalue[2], Token);
                    if (secretkey == "Timeout")
                    {
                        returnvalue = "Timeout";
                    }
                    else if (secretkey == "KEYVALFAIL")
                    {
                        returnvalue = "KEYVALFAIL";
                    }
                    else if (secretkey == "KEYVALOK")
                    {

                        using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url"]))
                        {
                           

                            SqlCommand cmd = new SqlCommand("DealerCheckAuthenticate", con);
                            cmd.CommandType = CommandType.StoredProcedure;
                            con.Open();
                            cmd.Parameters.AddWithValue("@Dealerid", Workshopid);

                            using (SqlDataReader Reader1 = cmd.ExecuteReader())
                            {
                               

                                if (Reader1.HasRows)
                                {
                                    while (Reader1.Read())
                                    {
                                        // String == is an ordinal, case-sensitive comparison, so
                                        // "AB12CD" and "ab12cd" do not match. If several rows come
                                        // back, only the last row's comparison decides the result.
                                        if (Reader1.GetString(0) == Password)
                                        {
                                            returnvalue = "success";
                                        }

                                        else
                                        {
                                            returnvalue = "fail";
                                        }

                                    }
                                }

                                else
                                {
                                    // No stored password for this id gives this text rather than
                                    // "fail", so callers can tell an unactivated account from a
                                    // wrong password.
                                    returnvalue = "Workshop details is not authenticated";
                                }
                            }
                        }
                    }
                }
                else
                {
                    returnvalue = "fail_token";
                }

            }
            catch (Exception ex)
            {
                returnvalue = "fail_ex";
            }
            return returnvalue;
        }

        /// <summary>
        /// Sends the password by SMS through an HTTP form POST to the URL in str_sms_url, and
        /// returns the provider's raw response body. Callers only search that body for
        /// "Authorization failed". Any WebException or null argument propagates to the caller's
        /// catch.
        /// </summary>
        public string GetOtp(string str_password, string mobile_no)
        {
            // Example: "9876543210" becomes "919876543210", while "919876543210" is left as it is.
            // A number whose own digits begin with 91 is also left unprefixed.
            if (!mobile_no.StartsWith("91"))
            {
                // The int 91 plus a string is string concatenation, giving "91" followed by the
                // number.
                mobile_no = 91 + mobile_no;
            }
            // The message text is URL-encoded here, before it is placed in the form collection.
            string message = HttpUtility.UrlEncode("The One Time Password (OTP) for your VCI Installer is " + str_password + " Regards, NORTHWIND DIAGNOSTICS.");

            using (var wb = new WebClient())
            {
                var data = new NameValueCollection
                {
                    { "apikey", "<TEXTLOCAL_API_KEY>" },
                    { "numbers", mobile_no },
                    { "message", message },
                    { "sender", "<SENDER_ID>" }
                };

                // UploadValues sends the collection as an application/x-www-form-urlencoded POST
                // and returns the response bytes. It throws WebException on a non-success HTTP
                // status.
                var response = wb.UploadValues(ConfigurationManager.AppSettings["str_sms_url"], data);
                // The body is decoded as UTF-8 whatever charset the response declares.
                return Encoding.UTF8.GetString(response);
            }

        }


        /// <summary>
        /// Builds a string of the given length from a 32-symbol alphabet that leaves out I, L, O
        /// and 0. Enumerable.Repeat yields the alphabet once per position, and each position draws
        /// its own index from NextIndex. A length of 0 returns "".
        /// </summary>
        public static string RandomString(int length)
        {
            return new string(Enumerable.Repeat("ABCDEFGHJKMNPQRSTUVWXYZ123456789", length)
                .Select(s => s[NextIndex(s.Length)]).ToArray());
        }

        /// <summary>
        /// Maps four cryptographically random bytes to a value in 0..max-1 by taking a uint modulo
        /// max. Because 2^32 is an exact multiple of 32, every alphabet index is equally likely for
        /// RandomString. For a max that isn't a power of two, low values would be slightly more
        /// frequent. A max of 0 throws DivideByZeroException.
        /// </summary>
        private static int NextIndex(int max)
        {
            byte[] bytes = new byte[4];
            random.GetBytes(bytes);
            return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)max);
        }

        /// <summary>
        /// Issues the token every other operation requires. It encrypts "Userid,Url,GUID,now" with
        /// Encode and stores the GUID with the user id, IMEI, MAC and Url through InsertEliteToken.
        /// The encrypted string is returned only when the insert affects a row. Later calls must
        /// present the same id and the same IMEI, and the token must still be within Security_Chk's
        /// 60-minute window.
        /// </summary>
        public string CreateToken(string Userid, string Iemi, string Macid, string Url)
        {
            if (Userid == null || Userid == "" || Iemi == null || Iemi == "" || Macid == null || Macid == "" || Url == null || Url == "")
            {
                return "fail_null";
            }
            string returnvalue = "";
            string Tokenvalue = "";
            try
            {
                // The GUID is what Security_Chk later looks up, so each token maps to exactly one
                // stored row.
                Guid GUIDstring = Guid.NewGuid();
                // Formatted in the server's current culture and later read back with
                // DateTime.Parse in Security_Chk. If the culture differs between issuing and
                // checking, the time can be misread or fail to parse. The text must also contain
                // no comma, or the fields shift.
                string datetimestring = DateTime.Now.ToString();
                // Callers split on ',' and read fields by position, so neither Userid nor Url may
                // contain a comma. The Url field must equal the literal that the operations
                // compare against, or every call with this token returns fail_token.
                Tokenvalue = Encode(Userid + "," + Url + "," + GUIDstring.ToString() + "," + datetimestring);
                using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url"]))
                {
                    // EliteGetIemiKey later matches the IMEI, GUID and id, so a token only works
                    // from the IMEI it was created for.
                    SqlCommand cmd = new SqlCommand("InsertEliteToken", con);
                    cmd.CommandType = CommandType.StoredProcedure;
                    con.Open();
                    cmd.Parameters.AddWithValue("@Userid", Userid);
                    cmd.Parameters.AddWithValue("@Iemi", Iemi);
                    cmd.Parameters.AddWithValue("@Macid", Macid);
                    cmd.Parameters.AddWithValue("@GUID", GUIDstring.ToString());
                    cmd.Parameters.AddWithValue("@Url", Url);
                    int res = cmd.ExecuteNonQuery();
                    con.Close();
                    // If Encode failed, Tokenvalue holds "fail_ex", and that text is what is
                    // returned here after a successful insert.
                    if (res > 0)
                    {
                        returnvalue = Tokenvalue;
                    }
                    else
                    {
                        returnvalue = "fail";
                    }

                }


            }
            catch (Exception ex)
            {

                return "fail_ex";
            }
            return returnvalue;

        }
        /// <summary>
        /// Checks a decrypted token's age and looks up its stored row. Dat is the token's creation
        /// time and key is its GUID. Only Iemi, key and Workshopid reach the query. Returns
        /// "Timeout", "KEYVALFAIL" or "KEYVALOK". It throws without catching when Dat can't be
        /// parsed or the database call fails, which leaves error handling to the caller.
        /// </summary>
        public static string Security_Chk(string Workshopid, string Iemi, string Macid, string Dat, string key, string Token)
        {
            // DateTime.Parse uses the current culture and throws FormatException for unrecognised
            // text.
            DateTime starttime = DateTime.Parse(Dat);
            DateTime endtime = DateTime.Now;
            string result = "";

            // TotalMinutes keeps the fractional part. Example: a token made at 10:00:00 and
            // checked at 11:00:30 gives 60.5 and is rejected, while a check at exactly 11:00:00
            // gives 60 and passes.
            double minutes = endtime.Subtract(starttime).TotalMinutes;
            //60 minutes time check; a token dated after now is not one this service made
            if (minutes > 60 || minutes < 0)
                return "Timeout";
            else
            {
                using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url"]))
                {
                    // Only the presence of a row matters; none of its columns is read.
                    SqlCommand cmd = new SqlCommand("EliteGetIemiKey", con);
                    cmd.CommandType = CommandType.StoredProcedure;
                    con.Open();
                    cmd.Parameters.AddWithValue("@Iemi", Iemi);
                    cmd.Parameters.AddWithValue("@GUID", key);
                    cmd.Parameters.AddWithValue("@Del_Code", Workshopid);
                    using (SqlDataReader Reader = cmd.ExecuteReader())
                    {
                        if (Reader.HasRows)
                        {
                            result = "KEYVALOK";
                        }
                        else
                        {
                            result = "KEYVALFAIL";
                        }

                    }


                }

                return result;
            }
        }

        /// <summary>
        /// Encrypts UTF-8 text with DES, using the provider's default CBC mode and PKCS7 padding,
        /// and returns Base64. Both constants are 8 ASCII characters, which gives the 8-byte key
        /// and the 8-byte IV DES requires. Any failure returns the literal "fail_ex" instead of
        /// throwing.
        /// </summary>
        public static string Encode(string data)
        {
            try
            {
                // We want to have a well-known Initialization Vector (IV) so that we could encode and descode in different sessions
                // retaining the same encryption key
                const string IV = "abcdefgh";

                // The initialization key is the reverse of the IV, this is pretty unsafe but serves the scope
                const string KEY = "hgfedcba";

                // Here we encode the string we need to encrypt and initialize the byte buffer returned to the caller
                byte[] key = Encoding.UTF8.GetBytes(KEY);
                byte[] IVarray = Encoding.UTF8.GetBytes(IV);
                byte[] buffer = Encoding.UTF8.GetBytes(data);

                // Now we encrypt the input string with the key and the IV specified
                using (DESCryptoServiceProvider provider = new DESCryptoServiceProvider())
                {
                    MemoryStream m = new MemoryStream();
                    // CreateEncryptor takes the key first and the IV second, so the bytes of the
                    // constant named IV act as the DES key and those of KEY as the IV. Decode
                    // passes them in the same order, which keeps the two in step; changing the
                    // order in only one of them would leave every issued token undecodable.
                    CryptoStream c = new CryptoStream(m, provider.CreateEncryptor(IVarray, key), CryptoStreamMode.Write);

                    // Write encrypted data into the memory stream
                    c.Write(buffer, 0, buffer.Length);
                    // Writes the final padded block. Example: 20 input bytes become 24 bytes of
                    // ciphertext and 32 Base64 characters. Without this call, the last partial
                    // block would be missing from m.
                    c.FlushFinalBlock();

                    // Base64 encode the encrypted data to return it as a ready-to-transmit encrypted string
                    return (Convert.ToBase64String(m.ToArray()));
                }
            }
            catch (Exception ex)
            {
                // Also reached for null input, because Encoding.GetBytes(null) throws.
                return "fail_ex";
            }
        }

        /// <summary>
        /// Reverses Encode with the same constants and the same argument order, and returns the
        /// plaintext. A null, non-Base64, truncated or differently keyed input returns "fail_ex".
        /// The callers split that into a single field, which fails their id check.
        /// </summary>
        public static string Decode(string data)
        {

            try
            {
                // The initialization key, similarly to the IV, needs to be retrievable in a deterministic way
                const string IV = "abcdefgh";

                // The initialization key is the reverse of the IV, which again is pretty unsafe
                const string KEY = "hgfedcba";

                byte[] key = Encoding.UTF8.GetBytes(KEY);
                byte[] IVarray = Encoding.UTF8.GetBytes(IV);

                // Here we decode the input string from base64 and initialize the byte buffer we are going to use to Decode it
                byte[] buffer = Convert.FromBase64String(data.Replace(" ", "+"));

                // Here we decrypt the decoded input string with the key and the IV specified
                using (DESCryptoServiceProvider provider = new DESCryptoServiceProvider())
                {
                    MemoryStream m = new MemoryStream();
                    CryptoStream c = new CryptoStream(m, provider.CreateDecryptor(IVarray, key), CryptoStreamMode.Write);

                    // Write decripted data into the memory stream
                    c.Write(buffer, 0, buffer.Length);
                    // Checks and strips the PKCS7 padding. A wrong key or damaged ciphertext
                    // usually makes this throw CryptographicException, which becomes "fail_ex".
                    c.FlushFinalBlock();

                    // Again we need to convert the string to clear characters with an utf8 class
                    return (Encoding.UTF8.GetString(m.ToArray()));
                }
            }
            catch (Exception ex)
            {
                return "fail_ex";
            }

        }
        /// <summary>
        /// Returns a five-minute signed GET URL for a firmware file. The file's location is read
        /// from the str_url_bin database as "bucket,object" for the requested Version. Uses guard
        /// clauses with early returns instead of the nested checks of the other operations. A
        /// Timeout or KEYVALFAIL from Security_Chk is passed back unchanged.
        /// </summary>
        public string GetFirmwareFile(string Workshopid, string Iemi, string Macid, string Token, string Version)
        {
            string returnvalue = "";
            try
            {
                if (Workshopid == null || Workshopid == "" || Iemi == null || Iemi == "" || Macid == null || Macid == "" || Token == null || Token == "" || Version == "" || Version == null)
                {
                    returnvalue = "fail_null";
                    return returnvalue;
                }
                string[] tokenvalue = Decode(Token).Trim().Split(',');
                if (!tokenvalue[0].Equals(Workshopid) || !tokenvalue[1].Equals("OEM.EXAMPLE"))
                {
                    returnvalue = "fail_token";
                    return returnvalue;
                }
                string secretkey = Security_Chk(Workshopid, Iemi, Macid, tokenvalue[3], tokenvalue[2], Token);
                // Any result other than KEYVALOK is returned as it is, so callers see Timeout or
                // KEYVALFAIL here, just as in the other operations.
                if (secretkey != "KEYVALOK")
                {
                    returnvalue = secretkey;
                    return returnvalue;
                }

                string path = "";
                using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url_bin"]))
                {
                    using (SqlCommand cmd = new SqlCommand("GetFirmwareFileLinkAL", con))
                    {

                        con.Open();
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Version", Version);
                        using (SqlDataReader Reader = cmd.ExecuteReader())
                        {
                            if (Reader.HasRows)
                            {
                                while (Reader.Read())
                                {
                                    // The last row's column 0 is used. If no row exists, path
                                    // stays "".
                                    path = Reader.GetString(0);

                                }
                                Reader.Close();
                            }
                            else
                            {
                                Reader.Close();
                                
                            }


                        }
                    }
                }
                // Example: "" splits into one element and yields "fail", while
                // "fw-bucket,releases/1.2.bin" gives bucket fw-bucket and object releases/1.2.bin.
                string[] arr = path.Split(',');
                if(arr.Length < 2)
                {
                    returnvalue = "fail";
                    return returnvalue;
                }

                // A service account key JSON file must sit in the application's physical root;
                // without it the method returns "fail" before any signing.
                string keyPath = Path.Combine(HostingEnvironment.ApplicationPhysicalPath, "northwind-software-management-firebase-adminsdk.json");
                if (!File.Exists(keyPath))
                {
                    returnvalue = "fail";
                    return returnvalue;
                }
                // Only the first two comma-separated parts are used, so with "b,o,x" the object
                // name is "o" and anything after the second comma is ignored.
                string bucketName = arr[0];
                string objectName = arr[1];
                

                // UrlSigner.FromCredential needs a service account credential to sign, so the file
                // must hold a service account key.
                var credential = GoogleCredential.FromFile(keyPath);

                // Define request parameters.
                var urlSigner = UrlSigner.FromCredential(credential);
                // The link allows only GET and expires five minutes after signing, so the client
                // must start the download within that window.
                returnvalue = urlSigner.Sign(bucketName, objectName, TimeSpan.FromMinutes(5), HttpMethod.Get); 
                return returnvalue;
            }
            catch (Exception ex)
            {
                returnvalue = "fail_ex";
            }
            return returnvalue;
        }
        /// <summary>
        /// Employee counterpart of AuthenticateDealer. It reads GetEmployeeDetailsById and
        /// CheckAuthenticateEmployee, and saves the new password with
        /// InsertEmployeePasswordDetails, following the same flag, delivery and return-value rules.
        /// Token is not in the null guard; a missing token ends as fail_token through Decode's
        /// "fail_ex".
        /// </summary>
        public string AuthenticateEmployee(string Employeeid, string Iemi, string Macid, string Token)
        {
            if (Employeeid == null || Employeeid == "" || Iemi == null || Iemi == "" || Macid == null || Macid == "")
            {
                return "fail_null";
            }
            string returnvalue = "";
            string outp = "";
            string wkcountry = "";
            try
            {
                string[] tokenvalue;

                tokenvalue = Decode(Token).Trim().Split(',');
                if (tokenvalue[0].Equals(Employeeid) && tokenvalue[1].Equals("OEM.EXAMPLE"))
                {
                    string secretkey = Security_Chk(Employeeid, Iemi, Macid, tokenvalue[3], tokenvalue[2], Token);
                    if (secretkey == "Timeout")
                    {
                        returnvalue = "Timeout";
                    }
                    else if (secretkey == "KEYVALFAIL")
                    {
                        returnvalue = "KEYVALFAIL";
                    }
                    else if (secretkey == "KEYVALOK")
                    {
                        using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url"]))
                        {
                            string employeeemail = "";
                            string employeemobilenumber = "";
                            int authenticated = 0;


                            // Same column layout as GetDealerDetails: 0 is the flag, 2 the email,
                            // 3 the mobile and 5 the country, with the last row winning.
                            SqlCommand cmd = new SqlCommand("GetEmployeeDetailsById", con);
                            con.Open();

                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@EmployeeId", Employeeid);
                            using (SqlDataReader Reader = cmd.ExecuteReader())
                            {
                                if (Reader.HasRows)
                                {
                                    while (Reader.Read())
                                    {
                                        authenticated = Reader.GetInt32(0);
                                        employeeemail = Reader.GetString(2);
                                        employeemobilenumber = Reader.GetString(3);
                                        wkcountry = Reader.GetString(5);
                                    }
                                    // Closed before cmd1 reuses the connection.
                                    Reader.Close();
                                    // Any flag other than 1 returns an empty string.
                                    if (authenticated == 1)
                                    {
                                        SqlCommand cmd1 = new SqlCommand("CheckAuthenticateEmployee", con);
                                        cmd1.CommandType = CommandType.StoredProcedure;

                                        cmd1.Parameters.AddWithValue("@EmployeeId", Employeeid);

                                        using (SqlDataReader Reader1 = cmd1.ExecuteReader())
                                        {

                                            if (Reader1.HasRows)
                                            {
                                                while (Reader1.Read())
                                                {

                                                    returnvalue = "Already authenticated.Use the password to login";
                                                }

                                                Reader1.Close();
                                            }
                                            else
                                            {
                                                Reader1.Close();
                                                // Same six-character, 32-symbol password as for
                                                // dealers.
                                                string generatepassword = RandomString(6).Trim();

                                                // SMS only for a trimmed, case-insensitive "INDIA";
                                                // other countries rely on the email alone.
                                                if (wkcountry.Trim().ToUpper() == "INDIA")
                                                {
                                                     outp = GetOtp(generatepassword, employeemobilenumber);

                                                }
                                               int result = sendmail(employeeemail, generatepassword);
                                                // Stored only when both deliveries report success;
                                                // otherwise the result stays "".
                                                if (!outp.Contains("Authorization failed") && result == 1)
                                                {
                                                    SqlCommand cmd2 = new SqlCommand("InsertEmployeePasswordDetails", con);
                                                    cmd2.CommandType = CommandType.StoredProcedure;

                                                    cmd2.Parameters.AddWithValue("@Password", generatepassword);
                                                    cmd2.Parameters.AddWithValue("@EmployeeId", Employeeid);

                                                    if (cmd2.ExecuteNonQuery() > 0)
                                                    {
                                                        returnvalue = "success";
                                                    }
                                                    else
                                                    {
                                                        returnvalue = "fail";
                                                    }

                                                    con.Close();

                                                }
                                            }
                                        }
                                    }

                                }
                                else
                                {
                                    // Returned when GetEmployeeDetailsById finds no row for the
                                    // id.
                                    returnvalue = "Employee deatails not found";
                                }

                            }

                        }

                    }
                    else
                    {
                        returnvalue = "fail";
                    }
                }
                else
                {
                    returnvalue = "fail_token";
                }

            }
            catch (Exception ex)
            {
                returnvalue = "fail_ex";
            }
            return returnvalue;
        }

        /// <summary>
        /// Employee counterpart of ForgetPassword, using EmployeeOtpLock, EmployeeOtpCount,
        /// UpdateEmployeeOtpLock, EmployeeId, UpdateEmployeeOtp and InsertEmployeedata. The same
        /// lockout arithmetic, the threshold of 5 and the "otp_lock" replies apply. Its not-found
        /// texts mention "Workshop" even though they concern employees, and exceptions are returned
        /// as their message.
        /// </summary>
        public string GetPasswordEmployee(string Employeeid, string Iemi, string Macid, string Token)
        {
            int locked = 0;
            DateTime LockTime = DateTime.Now;
            string returnvalue = "";
            int count = 0;
            try
            {
                string outp = "";
                string passworddb = "";
                string[] tokenvalue;

                tokenvalue = Decode(Token).Trim().Split(',');
                if (tokenvalue[0].Equals(Employeeid) && tokenvalue[1].Equals("OEM.EXAMPLE"))
                {
                    string secretkey = Security_Chk(Employeeid, Iemi, Macid, tokenvalue[3], tokenvalue[2], Token);
                    if (secretkey == "Timeout")
                    {
                        returnvalue = "Timeout";
                    }
                    else if (secretkey == "KEYVALFAIL")
                    {
                        returnvalue = "KEYVALFAIL";
                    }
                    else if (secretkey == "KEYVALOK")
                    {
                        using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url"]))
                        {
                            string employeeemail = "";
                            string employeemobilenumber = "";
                            int isauthenticated = 0;
                            string wkcountry = "";

                            SqlCommand cmd = new SqlCommand("GetEmployeeDetailsById", con);
                            con.Open();

                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@EmployeeId", Employeeid);
                            using (SqlDataReader Reader = cmd.ExecuteReader())
                            {
                                if (Reader.HasRows)
                                {
                                    while (Reader.Read())
                                    {
                                        isauthenticated = Reader.GetInt32(0);
                                        employeeemail = Reader.GetString(2);
                                        employeemobilenumber = Reader.GetString(3);
                                        wkcountry = Reader.GetString(5);
                                    }
                                    Reader.Close();
                                    if (isauthenticated == 1)
                                    {
                                        SqlCommand cmd1 = new SqlCommand("CheckAuthenticateEmployee", con);
                                        cmd1.CommandType = CommandType.StoredProcedure;

                                        cmd1.Parameters.AddWithValue("@EmployeeId", Employeeid);

                                        using (SqlDataReader Reader1 = cmd1.ExecuteReader())
                                        {

                                            if (Reader1.HasRows)
                                            {
                                                while (Reader1.Read())
                                                {
                                                    passworddb = Reader1.GetString(0);
                                                }

                                                Reader1.Close();


                                                // Lock flag and lock time for this employee id, IMEI
                                                // and MAC triple. With no row, the lock and count
                                                // checks are skipped.
                                                SqlCommand cmd2 = new SqlCommand("EmployeeOtpLock", con);
                                                cmd2.CommandType = CommandType.StoredProcedure;
                                                cmd2.Parameters.AddWithValue("@Id", Employeeid);
                                                cmd2.Parameters.AddWithValue("@Imei", Iemi);
                                                cmd2.Parameters.AddWithValue("@MacId", Macid);

                                                using (SqlDataReader Reader2 = cmd2.ExecuteReader())
                                                {
                                                    if (Reader2.HasRows)
                                                    {
                                                        while (Reader2.Read())
                                                        {
                                                            locked = Reader2.GetInt32(0);
                                                            LockTime = Reader2.GetDateTime(1);
                                                        }
                                                        Reader2.Close();
                                                        DateTime dat = DateTime.Now;
                                                        string LoginTime = dat.ToString("MM/dd/yyyy hh:mm:ss tt");
                                                        // Truncates to whole seconds, and needs the current
                                                        // culture's date separator and AM/PM designators to
                                                        // match en-US, or ParseExact throws.
                                                        DateTime TimeNow = DateTime.ParseExact(LoginTime, "MM/dd/yyyy hh:mm:ss tt", new CultureInfo("en-US"));
                                                        TimeSpan ts = TimeNow.Subtract(LockTime);
                                                        double minutes = Math.Round(ts.TotalMinutes);
                                                        // Example: with a 30-minute setting and a lock set
                                                        // 29 minutes 20 seconds ago, minutes rounds to 29
                                                        // and the method returns "otp_lock,1". At 29 minutes
                                                        // 31 seconds it rounds to 30 and passes.
                                                        if (locked == 1 && minutes < double.Parse(ConfigurationManager.AppSettings["str_lock_timeOut_in_min"]))
                                                        {
                                                            double minutesLeft = double.Parse(ConfigurationManager.AppSettings["str_lock_timeOut_in_min"]) - minutes;
                                                            return "otp_lock," + minutesLeft.ToString();
                                                        }
                                                        else
                                                        {
                                                            SqlCommand cmd3 = new SqlCommand("EmployeeOtpCount", con);
                                                            cmd3.CommandType = CommandType.StoredProcedure;
                                                            cmd3.Parameters.AddWithValue("@Id", Employeeid);
                                                            cmd3.Parameters.AddWithValue("@Imei", Iemi);
                                                            cmd3.Parameters.AddWithValue("@MacId", Macid);
                                                            cmd3.Parameters.AddWithValue("@dateTime", TimeNow);

                                                            using (SqlDataReader Reader3 = cmd3.ExecuteReader())
                                                            {
                                                                if (Reader3.HasRows)
                                                                {
                                                                    while (Reader3.Read())
                                                                    {
                                                                        count = Reader3.GetInt32(0);
                                                                    }
                                                                    Reader3.Close();

                                                                    // Five or more counted requests lock the triple and
                                                                    // return "otp_lock " with a trailing space, without
                                                                    // sending anything.
                                                                    if (count >= 5)
                                                                    {
                                                                        SqlCommand cmd4 = new SqlCommand("UpdateEmployeeOtpLock", con);
                                                                        cmd4.CommandType = CommandType.StoredProcedure;
                                                                        cmd4.Parameters.AddWithValue("@Id", Employeeid);
                                                                        cmd4.Parameters.AddWithValue("@Imei", Iemi);
                                                                        cmd4.Parameters.AddWithValue("@MacId", Macid);
                                                                        cmd4.ExecuteNonQuery();
                                                                        con.Close();
                                                                        return "otp_lock ";

                                                                    }
                                                                }
                                                            }
                                                        }

                                                    }
                                                }

                                                if (wkcountry.Trim().ToUpper() == "INDIA")
                                                {
                                                     // The password already stored is sent again; no new
                                                     // one is generated.
                                                     outp = GetOtp(passworddb, employeemobilenumber);
                                                }
                                                int result = sendmail(employeeemail, passworddb);

                                                if (!outp.Contains("Authorization failed") && result == 1)
                                                {

                                                    // The stored procedure named EmployeeId decides
                                                    // between updating the existing record for this
                                                    // triple and inserting a new one.
                                                    SqlCommand cmd5 = new SqlCommand("EmployeeId", con);
                                                    cmd5.CommandType = CommandType.StoredProcedure;
                                                    cmd5.Parameters.AddWithValue("@Id", Employeeid);
                                                    cmd5.Parameters.AddWithValue("@Imei", Iemi);
                                                    cmd5.Parameters.AddWithValue("@MacId", Macid);
                                                    using (SqlDataReader Reader2 = cmd5.ExecuteReader())
                                                    {
                                                        DateTime dat = DateTime.Now;
                                                        string LoginTimeNow = dat.ToString("MM/dd/yyyy hh:mm:ss tt");
                                                        DateTime TimeNow = DateTime.ParseExact(LoginTimeNow, "MM/dd/yyyy hh:mm:ss tt", new CultureInfo("en-US"));
                                                        if (Reader2.HasRows)
                                                        {
                                                            
                                                            // Closed before cmd6 reuses the connection.
                                                            Reader2.Close();
                                                            SqlCommand cmd6 = new SqlCommand("UpdateEmployeeOtp", con);
                                                            cmd6.CommandType = CommandType.StoredProcedure;
                                                            cmd6.Parameters.AddWithValue("@LoginTime", TimeNow);
                                                            cmd6.Parameters.AddWithValue("@Imei", Iemi);
                                                            cmd6.Parameters.AddWithValue("@MacId", Macid);
                                                            cmd6.Parameters.AddWithValue("@Id", Employeeid);
                                                            int res = cmd6.ExecuteNonQuery();
                                                            con.Close();
                                                            if (res > 0)
                                                            {
                                                                returnvalue = "success";
                                                            }
                                                            else
                                                            {
                                                                returnvalue = "fail";
                                                            }

                                                        }
                                                        else
                                                        {
                                                            Reader2.Close();
                                                            SqlCommand cmd7 = new SqlCommand("InsertEmployeedata", con);
                                                            cmd7.CommandType = CommandType.StoredProcedure;
                                                            cmd7.Parameters.AddWithValue("@LoginTime", TimeNow);
                                                            cmd7.Parameters.AddWithValue("@Imei", Iemi);
                                                            cmd7.Parameters.AddWithValue("@MacId", Macid);
                                                            cmd7.Parameters.AddWithValue("@Id", Employeeid);
                                                            int res = cmd7.ExecuteNonQuery();
                                                            con.Close();
                                                            if (res > 0)
                                                            {
                                                                returnvalue = "success";
                                                            }
                                                            else
                                                            {
                                                                returnvalue = "fail";
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // No stored employee password gives this text.
                                                returnvalue = "Workshop details is not authenticated";
                                            }
                                        }
                                    }

                                }
                                else
                                {
                                    returnvalue = "Workshop details is not present";
                                }

                            }

                        }

                    }

                }

            }
            catch (Exception ex)
            {
                // Exception text is passed back to the caller as the result.
                returnvalue = ex.Message;
            }

            return returnvalue;
        }

        /// <summary>
        /// Employee counterpart of ValidateDealerPassword. It does an exact, case-sensitive
        /// comparison against column 0 of CheckAuthenticateEmployee's last row, and has no null
        /// guard of its own.
        /// </summary>
        public string ValidatePasswordEmployee(string Employeeid, string Password, string Iemi, string Macid, string Token)
        {
            string returnvalue = "";
            try
            {
                string[] tokenvalue;

                tokenvalue = Decode(Token).Trim().Split(',');
                if (tokenvalue[0].Equals(Employeeid) && tokenvalue[1].Equals("OEM.EXAMPLE"))
                {
                    string secretkey = Security_Chk(Employeeid, Iemi, Macid, tokenvalue[3], tokenvalue[2], Token);
                    if (secretkey == "Timeout")
                    {
                        returnvalue = "Timeout";
                    }
                    else if (secretkey == "KEYVALFAIL")
                    {
                        returnvalue = "KEYVALFAIL";
                    }
                    else if (secretkey == "KEYVALOK")
                    {
                        using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url"]))
                        {

                            SqlCommand cmd = new SqlCommand("CheckAuthenticateEmployee", con);
                            cmd.CommandType = CommandType.StoredProcedure;
                            con.Open();
                            cmd.Parameters.AddWithValue("@EmployeeId", Employeeid);

                            using (SqlDataReader Reader1 = cmd.ExecuteReader())
                            {

                                if (Reader1.HasRows)
                                {
                                    while (Reader1.Read())
                                    {
                                        // A wrong password gives "fail"; a missing stored password
                                        // gives the "not authenticated" text below.
                                        if (Reader1.GetString(0) == Password)
                                        {
                                            returnvalue = "success";
                                        }

                                        else
                                        {
                                            returnvalue = "fail";
                                        }

                                    }
                                }

                                else
                                {
                                    returnvalue = "Workshop details is not authenticated";
                                }
                            }
                        }
                    }
                }
                else
                {
                    returnvalue = "fail_token";
                }

            }
            catch (Exception ex)
            {
                returnvalue = "fail_ex";
            }
            return returnvalue;
        }

   

        /// <summary>
        /// Reports whether a tool is active, by its serial number alone. Token is not in the null
        /// guard, and a missing token ends as fail_token.
        /// </summary>
        public string GetStatusOfTool(string Workshopid, string Iemi, string Macid, string Token, string Toolserialno)
        {
            if (Workshopid == null || Workshopid == "" || Iemi == null || Iemi == "" || Macid == null || Macid == "" || Toolserialno == null || Toolserialno == "")
            {
                return "fail_null";
            }
            string returnvalue = "";
            try
            {
                string[] tokenvalue;

                tokenvalue = Decode(Token).Trim().Split(',');
                if (tokenvalue[0].Equals(Workshopid) && tokenvalue[1].Equals("OEM.EXAMPLE"))
                {
                    string secretkey = Security_Chk(Workshopid, Iemi, Macid, tokenvalue[3], tokenvalue[2], Token);
                    if (secretkey == "Timeout")
                    {
                        returnvalue = "Timeout";
                    }
                    else if (secretkey == "KEYVALFAIL")
                    {
                        returnvalue = "KEYVALFAIL";
                    }
                    else if (secretkey == "KEYVALOK")
                    {
                        using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url"]))
                        {
                            // The lookup uses only the serial number; the workshop and IMEI only
                            // serve to pass the token check.
                            SqlCommand cmd = new SqlCommand("GetToolDetailsBySerialNo", con);
                            cmd.CommandType = CommandType.StoredProcedure;
                            con.Open();
                            cmd.Parameters.AddWithValue("@ToolSerialno", Toolserialno);
                            using (SqlDataReader Reader = cmd.ExecuteReader())
                            {
                                if (Reader.HasRows)
                                {
                                    while (Reader.Read())
                                    {
                                        // Column 1 is an integer status: 1 means "Active" and any
                                        // other value means "Inactive". A NULL there makes
                                        // GetInt32 throw, which gives fail_ex. With several rows
                                        // the last one decides.
                                        if (Reader.GetInt32(1) == 1)
                                        {
                                            returnvalue = "Active";
                                        }
                                        else
                                        {
                                            returnvalue = "Inactive";
                                        }
                                    }
                                    Reader.Close();
                                }
                                else
                                {
                                    // Returned when GetToolDetailsBySerialNo finds no row.
                                    returnvalue = "Tool serial no. is not present";
                                }

                            }

                        }

                    }

                }
                else
                {
                    returnvalue = "fail_token";
                }

            }
            catch (Exception ex)
            {
                returnvalue = "fail_ex";
            }
            return returnvalue;
        }

        /// <summary>
        /// Returns the permitted-activities text stored for a workshop, column 0 of the last row,
        /// without parsing it. Token is not in the null guard.
        /// </summary>
        public string GetPermittedActivities(string Workshopid, string Iemi, string Macid, string Token)
        {
            if (Workshopid == null || Workshopid == "" || Iemi == null || Iemi == "" || Macid == null || Macid == "")
            {
                return "fail_null";
            }
            string returnvalue = "";
            try
            {
                string[] tokenvalue;

                tokenvalue = Decode(Token).Trim().Split(',');
                if (tokenvalue[0].Equals(Workshopid) && tokenvalue[1].Equals("OEM.EXAMPLE"))
                {
                    string secretkey = Security_Chk(Workshopid, Iemi, Macid, tokenvalue[3], tokenvalue[2], Token);
                    if (secretkey == "Timeout")
                    {
                        returnvalue = "Timeout";
                    }
                    else if (secretkey == "KEYVALFAIL")
                    {
                        returnvalue = "KEYVALFAIL";
                    }
                    else if (secretkey == "KEYVALOK")
                    {
                        using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url"]))
                        {
                            // The query is keyed by workshop id only, so every device of that
                            // workshop gets the same answer.
                            SqlCommand cmd = new SqlCommand("GetPermittedActivitiesById", con);
                            cmd.CommandType = CommandType.StoredProcedure;
                            con.Open();
                            cmd.Parameters.AddWithValue("@WorkshopId", Workshopid);
                            using (SqlDataReader Reader = cmd.ExecuteReader())
                            {
                                if (Reader.HasRows)
                                {
                                    while (Reader.Read())
                                    {
                                        returnvalue = Reader.GetString(0);
                                    }
                                    Reader.Close();
                                }
                                else
                                {
                                    // Returned when GetPermittedActivitiesById finds no row.
                                    returnvalue = "Workshop id is not present";
                                }

                            }

                        }

                    }

                }
                else
                {
                    returnvalue = "fail_token";
                }

            }
            catch (Exception ex)
            {
                returnvalue = "fail_ex";
            }
            return returnvalue;
        }

        /// <summary>
        /// Binds the caller's IMEI and workshop to a tool serial number through AssignImeiToTool.
        /// The procedure reports its outcome as text in an output parameter; three known texts are
        /// mapped to "success" and any other text is returned as it is. Exceptions are returned
        /// with ex.ToString(), which includes the exception type and stack trace.
        /// </summary>
        public string AssignToolToWorkshop(string Workshopid, string Iemi, string Macid, string Token, string Toolserialno)
        {
            if (Workshopid == null || Workshopid == "" || Iemi == null || Iemi == "" || Macid == null || Macid == "" || Toolserialno == null || Toolserialno == "")
            {
                return "fail_null";
            }
            string returnvalue = "";
            string ret = "";

            try
            {
                string[] tokenvalue;

                tokenvalue = Decode(Token).Trim().Split(',');
                if (tokenvalue[0].Equals(Workshopid) && tokenvalue[1].Equals("OEM.EXAMPLE"))
                {
                    string secretkey = Security_Chk(Workshopid, Iemi, Macid, tokenvalue[3], tokenvalue[2], Token);
                    if (secretkey == "Timeout")
                    {
                        returnvalue = "Timeout";
                    }
                    else if (secretkey == "KEYVALFAIL")
                    {
                        returnvalue = "KEYVALFAIL";
                    }
                    else if (secretkey == "KEYVALOK")
                    {
                        using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url"]))
                        {
                            SqlCommand cmd = new SqlCommand("AssignImeiToTool", con);
                            cmd.CommandType = CommandType.StoredProcedure;
                            con.Open();
                            cmd.Parameters.AddWithValue("@tool_serial_no", Toolserialno);
                            cmd.Parameters.AddWithValue("@imei_no", Iemi);
                            cmd.Parameters.AddWithValue("@workshop_id", Workshopid);
                            // The same fixed activity list is sent with every assignment; the
                            // caller has no parameter to change it.
                            cmd.Parameters.AddWithValue("@permitted_activities", "Dataset Flashing,Adjustment,Test Actuators,DTC");
                            // An NVarChar(255) output parameter, so any longer message from the
                            // procedure comes back cut to 255 characters.
                            SqlParameter returnValue = new SqlParameter("@result", SqlDbType.NVarChar, 255);
                            returnValue.Direction = ParameterDirection.Output;
                            cmd.Parameters.Add(returnValue);
                            cmd.ExecuteNonQuery();
                            // If the procedure leaves @result unset, Value is DBNull, whose
                            // ToString() is "", so the caller receives an empty string.
                            ret = returnValue.Value.ToString();
                            // Exact string matches: if the procedure's wording changes even
                            // slightly, these outcomes reach the caller as raw text instead of
                            // "success".
                            if (ret == "Assigning the IMEI number to the tool as no IMEI number is assigned or only one is assigned." || ret == "Provided IMEI number is already assigned to the tool." || ret== "Provided IMEI number matches one of the already assigned IMEI numbers.")
                            {
                                returnvalue = "success";
                            }
                            else
                            {
                                returnvalue = ret;
                            }
                     

                        }

                    }

                }
                else
                {
                    returnvalue = "fail_token";
                }

            }
            catch (Exception ex)
            {
                returnvalue = ex.ToString();
            }
            return returnvalue;
        }


        public string InsertSftVer(string Workshopid, string Version, string Iemi, string Macid, string Token,string Datetime)
        {
            if (Workshopid == null || Workshopid == "" || Version == null || Version == "" || Iemi == null || Iemi == "" || Macid == null || Macid == "" || Token == null || Token == "" || Datetime == null || Datetime == "")
            {
                return "fail_null";
            }
            string returnvalue = "";
            try
            {
                string[] tokenvalue;

                tokenvalue = Decode(Token).Trim().Split(',');
                if (tokenvalue[0].Equals(Workshopid) && tokenvalue[1].Equals("OEM.EXAMPLE"))
                {
                    string secretkey = Security_Chk(Workshopid, Iemi, Macid, tokenvalue[3], tokenvalue[2], Token);
                    if (secretkey == "Timeout")
                    {
                        returnvalue = "Timeout";
                    }
                    else if (secretkey == "KEYVALFAIL")
                    {
                        returnvalue = "KEYVALFAIL";
                    }
                    else if (secretkey == "KEYVALOK")
                    {
                        using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url"]))
                        {
                            SqlCommand cmd = new SqlCommand("InsertSftUpdateLog", con);
                            cmd.CommandType = CommandType.StoredProcedure;
                            con.Open();
                            cmd.Parameters.AddWithValue("@Dealerid", Workshopid);
                            cmd.Parameters.AddWithValue("@Version", Version);
                            cmd.Parameters.AddWithValue("@Iemi", Iemi);
                            cmd.Parameters.AddWithValue("@Macid", Macid);
                            cmd.Parameters.AddWithValue("@InsertedOn", Datetime);
                            int res = cmd.ExecuteNonQuery();
                            // Explicit close before the result check; the using block would also
                            // close the connection.
                            con.Close();
                            if (res > 0)
                            {
                                returnvalue = "success";
                            }
                            else
                            {
                                returnvalue = "fail";
                            }

                        }

                    }

                }
                else
                {
                    returnvalue = "fail_token";
                }

            }
            catch (Exception ex)
            {

                returnvalue = "fail_ex";
            }
            return returnvalue;
        }
       
        /// <summary>
        /// Compares the client's version with the latest firmware in the str_url_bin database.
        /// CheckIfLatestVersion returns an integer. -1 means the client should update, and the
        /// method then returns the latest version string from GetAlLatestFirmwareVersion. Any other
        /// value gives "update not required". Currentversion itself is not in the null guard.
        /// </summary>
        public string CheckLatestVersion(string Workshopid, string Iemi, string Macid, string Token, string Currentversion)
        {
            string returnvalue = "";
            int value = 0;
            if (Workshopid == null || Workshopid == "" || Iemi == null || Iemi == "" || Macid == null || Macid == "" || Token == null || Token == "")
            {
                return "fail_null";
            }
            try
            {
                string[] tokenvalue;

                tokenvalue = Decode(Token).Trim().Split(',');
                if (tokenvalue[0].Equals(Workshopid) && tokenvalue[1].Equals("OEM.EXAMPLE"))
                {
                    string secretkey = Security_Chk(Workshopid, Iemi, Macid, tokenvalue[3], tokenvalue[2], Token);
                    if (secretkey == "Timeout")
                    {
                        returnvalue = "Timeout";
                    }
                    else if (secretkey == "KEYVALFAIL")
                    {
                        returnvalue = "KEYVALFAIL";
                    }
                    else if (secretkey == "KEYVALOK")
                    {


                        using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url_bin"]))
                        {

                            SqlCommand cmd = new SqlCommand("CheckIfLatestVersion", con);
                            cmd.CommandType = CommandType.StoredProcedure;
                            con.Open();
                            cmd.Parameters.AddWithValue("@userVersion", Currentversion);

                            using (SqlDataReader Reader = cmd.ExecuteReader())
                            {

                                if (Reader.HasRows)
                                {
                                    while (Reader.Read())
                                    {
                                        // The last row's integer decides. Example: -1 leads to the
                                        // version lookup, while 0 or 1 gives "update not
                                        // required".
                                        value = Reader.GetInt32(0);
                                    }
                                    // Must be closed before cmd1 runs on the same connection,
                                    // which allows only one open reader.
                                    Reader.Close();

                                    if (value == -1)
                                    {
                                        SqlCommand cmd1 = new SqlCommand("GetAlLatestFirmwareVersion", con);
                                        cmd1.CommandType = CommandType.StoredProcedure;
                                        using (SqlDataReader Reader1 = cmd1.ExecuteReader())
                                        {
                                            if (Reader1.HasRows)
                                            {
                                                while (Reader1.Read())
                                                {
                                                    // The latest version string is returned as the
                                                    // answer, in the same form GetVersionDetails
                                                    // returns.
                                                    returnvalue = Reader1.GetString(0);
                                                }
                                                Reader1.Close();

                                            }
                                            else
                                            {
                                                Reader1.Close();
                                                returnvalue = "fail";
                                            }
                                        }
                                    }
                                    else
                                    {
                                        returnvalue = "update not required";
                                    }

                                }
                                else
                                {
                                    // No row from CheckIfLatestVersion is reported as "fail", just
                                    // like an empty version table.
                                    returnvalue = "fail";
                                    Reader.Close();
                                }


                            }
                        }


                    }

                }
                else
                {
                    returnvalue = "fail_token";
                }

            }
            catch (Exception ex)
            {

                return "fail_ex";
            }
            return returnvalue;
        }
        /// <summary>
        /// Returns dataset-name text for an ECU, column 0 of the last row. The stored procedure
        /// receives only the ECU name; the workshop id is used only for the token check.
        /// </summary>
        public string GetDatasetNameForWorkshop(string Workshopid, string Iemi, string Macid, string Token, string Ecuname)
        {
            string returnvalue = "";
            if (Workshopid == null || Workshopid == "" || Iemi == null || Iemi == "" || Macid == null || Macid == "" || Token == null || Token == "" || Ecuname == null || Ecuname=="")
            {
                return "fail_null";
            }
            try
            {
                string[] tokenvalue;

                tokenvalue = Decode(Token).Trim().Split(',');
                if (tokenvalue[0].Equals(Workshopid) && tokenvalue[1].Equals("OEM.EXAMPLE"))
                {
                    string secretkey = Security_Chk(Workshopid, Iemi, Macid, tokenvalue[3], tokenvalue[2], Token);
                    if (secretkey == "Timeout")
                    {
                        returnvalue = "Timeout";
                    }
                    else if (secretkey == "KEYVALFAIL")
                    {
                        returnvalue = "KEYVALFAIL";
                    }
                    else if (secretkey == "KEYVALOK")
                    {
                        using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url"]))
                        {
                            SqlCommand cmd = new SqlCommand("GetAllDatasetNamesForWorkshop", con);
                            cmd.CommandType = CommandType.StoredProcedure;
                            con.Open();
                            cmd.Parameters.AddWithValue("@EcuName", Ecuname);
                            using (SqlDataReader Reader = cmd.ExecuteReader())
                            {
                                if (Reader.HasRows)
                                {
                                    while (Reader.Read())
                                    {
                                        returnvalue = Reader.GetString(0);
                                    }
                                    Reader.Close();
                                }
                                else
                                {
                                    returnvalue = "fail";
                                    Reader.Close();
                                }

                            }

                        }

                    }
                    else
                    {
                        returnvalue = "fail";
                    }

                }
                else
                {
                    returnvalue = "fail_token";
                }

            }
            catch (Exception ex)
            {

                return "fail_ex";
            }
            return returnvalue;
        }
        /// <summary>
        /// Employee variant: GetDatasetNameForEmployee receives both the ECU name and the employee
        /// id. It returns column 0 of the last row, or "fail" when nothing matches.
        /// </summary>
        public string GetDatasetNameForEmployee(string Employeeid, string Iemi, string Macid, string Token, string Ecuname)
        {
            string returnvalue = "";
            if (Employeeid == null || Employeeid == "" || Iemi == null || Iemi == "" || Macid == null || Macid == "" || Token == null || Token == "" || Ecuname == null || Ecuname == "")
            {
                return "fail_null";
            }
            try
            {
                string[] tokenvalue;

                tokenvalue = Decode(Token).Trim().Split(',');
                if (tokenvalue[0].Equals(Employeeid) && tokenvalue[1].Equals("OEM.EXAMPLE"))
                {
                    string secretkey = Security_Chk(Employeeid, Iemi, Macid, tokenvalue[3], tokenvalue[2], Token);
                    if (secretkey == "Timeout")
                    {
                        returnvalue = "Timeout";
                    }
                    else if (secretkey == "KEYVALFAIL")
                    {
                        returnvalue = "KEYVALFAIL";
                    }
                    else if (secretkey == "KEYVALOK")
                    {
                        using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url"]))
                        {
                            SqlCommand cmd = new SqlCommand("GetDatasetNameForEmployee", con);
                            cmd.CommandType = CommandType.StoredProcedure;
                            con.Open();
                            cmd.Parameters.AddWithValue("@EcuName", Ecuname);
                            cmd.Parameters.AddWithValue("@EmployeeId", Employeeid);
                            using (SqlDataReader Reader = cmd.ExecuteReader())
                            {
                                if (Reader.HasRows)
                                {
                                    while (Reader.Read())
                                    {
                                        returnvalue = Reader.GetString(0);
                                    }
                                    Reader.Close();
                                }
                                else
                                {
                                    returnvalue = "fail";
                                    Reader.Close();
                                }

                            }

                        }

                    }
                    else
                    {
                        returnvalue = "fail";
                    }

                }
                else
                {
                    returnvalue = "fail_token";
                }

            }
            catch (Exception ex)
            {

                return "fail_ex";
            }
            return returnvalue;
        }

        /// <summary>
        /// Returns a five-minute signed GET URL for one file of a dataset. GetDatasetFilePath maps
        /// the dataset name and file name to "bucket,object" text, and signing uses the same
        /// service account key file as GetFirmwareFile.
        /// </summary>
        public string DownloadDatasetFile(string Workshopid, string Iemi, string Macid, string Token, string Datasetname,string Filename)
        {
            if (Workshopid == null || Workshopid == "" || Iemi == null || Iemi == "" || Macid == null || Macid == "" || Token == null || Token == "" || Datasetname == null || Datasetname=="" || Filename == null || Filename=="")
            {
                return "fail_null";
            }
            string[] tokenvalue;
            string returnvalue = "";
            try
            {
                tokenvalue = Decode(Token).Trim().Split(',');
                if (tokenvalue[0].Equals(Workshopid) && tokenvalue[1].Equals("OEM.EXAMPLE"))
                {
                    string secretkey = Security_Chk(Workshopid, Iemi, Macid, tokenvalue[3], tokenvalue[2], Token);
                    if (secretkey == "Timeout")
                    {
                        returnvalue = "Timeout";
                    }
                    else if (secretkey == "KEYVALFAIL")
                    {
                        returnvalue = "KEYVALFAIL";
                    }
                    else if (secretkey == "KEYVALOK")
                    {
                        string fileBlobpath = "";
                        using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url"]))
                        {
                            SqlCommand cmd = new SqlCommand("GetDatasetFilePath", con);
                            cmd.CommandType = CommandType.StoredProcedure;
                            con.Open();
                            cmd.Parameters.AddWithValue("@DatasetName", Datasetname);
                            cmd.Parameters.AddWithValue("@FileName", Filename);
                            using (SqlDataReader Reader = cmd.ExecuteReader())
                            {
                                if (Reader.HasRows)
                                {
                                    while (Reader.Read())
                                    {
                                        // With several matching rows, the last row's location is
                                        // used.
                                        fileBlobpath = Reader.GetString(0);
                                    }
                                    Reader.Close();
                                }
                                else
                                {
                                    // Flow continues after this. The empty fileBlobpath then fails
                                    // the two-part check below, so the result is still "fail".
                                    returnvalue = "fail";
                                    Reader.Close();
                                }

                            }

                        }
                        // Example: "data-bucket,sets/A1/file.bin" gives bucket data-bucket and
                        // object sets/A1/file.bin; text after a second comma is ignored.
                        string[] arr1 = fileBlobpath.Split(',');
                        if(arr1.Length < 2)
                        {
                            returnvalue = "fail";
                            return returnvalue;
                        }
                        // The same key file location as GetFirmwareFile; without the file, no URL
                        // is produced.
                        string keyPath = Path.Combine(HostingEnvironment.ApplicationPhysicalPath, "northwind-software-management-firebase-adminsdk.json");
                        if (!File.Exists(keyPath))
                        {
                            returnvalue = "fail";
                            return returnvalue;
                        }

                        string bucketName = arr1[0];
                        string objectName = arr1[1];

                        var credential = GoogleCredential.FromFile(keyPath);

                        // Define request parameters.
                        var urlSigner = UrlSigner.FromCredential(credential);
                         // Valid for five minutes and for GET only.
                         returnvalue = urlSigner.Sign(bucketName, objectName, TimeSpan.FromMinutes(5), HttpMethod.Get);
                        
                    }
                    else
                    {
                        returnvalue = "fail";
                    }

                }
                else
                {
                    returnvalue = "fail_token";
                }
            }
            catch (Exception ex)
            {
                return "fail_ex";
            }
            return returnvalue;

        }
        /// <summary>
        /// Stores one flashing-and-DTC report through InsertFlashingAndDtcReport. All eleven inputs
        /// must be non-empty. The values are passed as text, so conversion of fields such as
        /// Timestamp or Tacttime, and any error it raises, happens in SQL Server and ends as
        /// fail_ex. Success needs at least one affected row.
        /// </summary>
        public string SaveFlashingAndDtcReport(string Workshopid, string Iemi, string Macid, string Token,
           string Vin, string Timestamp,string Datasetname, string Ecuname, string Flashingstatus, 
            string Tacttime, string Dtc)
        {
            if (Workshopid == null || Workshopid == "" || Iemi == null || Iemi == "" || Macid == null || Macid == "" || Token == null || Token == "" || 
                Vin == null || Vin == "" || Timestamp == null || Timestamp == ""  || Datasetname == null || Datasetname == "" || Ecuname == null || Ecuname == ""
                || Flashingstatus == null || Flashingstatus == "" || Tacttime == null || Tacttime == "" || Dtc == null || Dtc == "")
            {
                return "fail_null";
            }
            string returnvalue = "";
            try
            {
                string[] tokenvalue;

                tokenvalue = Decode(Token).Trim().Split(',');
                if (tokenvalue[0].Equals(Workshopid) && tokenvalue[1].Equals("OEM.EXAMPLE"))
                {
                    string secretkey = Security_Chk(Workshopid, Iemi, Macid, tokenvalue[3], tokenvalue[2], Token);
                    if (secretkey == "Timeout")
                    {
                        returnvalue = "Timeout";
                    }
                    else if (secretkey == "KEYVALFAIL")
                    {
                        returnvalue = "KEYVALFAIL";
                    }
                    else if (secretkey == "KEYVALOK")
                    {
                        using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url"]))
                        {
                            SqlCommand cmd = new SqlCommand("InsertFlashingAndDtcReport", con);
                            cmd.CommandType = CommandType.StoredProcedure;
                            con.Open();
                            cmd.Parameters.AddWithValue("@Vin", Vin);
                            cmd.Parameters.AddWithValue("@TimeStamp", Timestamp);
                            cmd.Parameters.AddWithValue("@EcuName", Ecuname);
                            cmd.Parameters.AddWithValue("@DatasetName", Datasetname);
                            cmd.Parameters.AddWithValue("@TactTime", Tacttime);
                            cmd.Parameters.AddWithValue("@FlashingStatus", Flashingstatus);
                            cmd.Parameters.AddWithValue("@Dtc", Dtc);
                            // The workshop id from the request goes to @DealerId, tying the report
                            // to the token holder.
                            cmd.Parameters.AddWithValue("@DealerId", Workshopid);
                            int res = cmd.ExecuteNonQuery();
                            con.Close();
                            if (res > 0)
                            {
                                returnvalue = "success";
                            }
                            else
                            {
                                returnvalue = "fail";
                            }

                        }

                    }
                    else
                    {
                        returnvalue = "fail";
                    }

                }
                else
                {
                    returnvalue = "fail_token";
                }

            }
            catch (Exception ex)
            {

                returnvalue = "fail_ex";
            }
            return returnvalue;
        }

        /// <summary>
        /// Same as SaveFlashingAndDtcReport, with a required tool serial number added. It writes
        /// through InsertFlashingReportNew, and all twelve inputs must be non-empty.
        /// </summary>
        public string SaveFlashingAndDtcReportNew(string Workshopid, string Iemi, string Macid, string Token,
         string Vin, string Timestamp, string Datasetname, string Ecuname, string Flashingstatus,
     string Tacttime, string Dtc, string Toolserialno)
        {
            if (Workshopid == null || Workshopid == "" || Iemi == null || Iemi == "" || Macid == null || Macid == "" || Token == null || Token == "" ||
                Vin == null || Vin == "" || Timestamp == null || Timestamp == "" || Datasetname == null || Datasetname == "" || Ecuname == null || Ecuname == ""
                || Flashingstatus == null || Flashingstatus == "" || Tacttime == null || Tacttime == "" || Dtc == null || Dtc == "" || Toolserialno == null || Toolserialno == "")
            {
                return "fail_null";
            }
            string returnvalue = "";
            try
            {
                string[] tokenvalue;

                tokenvalue = Decode(Token).Trim().Split(',');
                if (tokenvalue[0].Equals(Workshopid) && tokenvalue[1].Equals("OEM.EXAMPLE"))
                {
                    string secretkey = Security_Chk(Workshopid, Iemi, Macid, tokenvalue[3], tokenvalue[2], Token);
                    if (secretkey == "Timeout")
                    {
                        returnvalue = "Timeout";
                    }
                    else if (secretkey == "KEYVALFAIL")
                    {
                        returnvalue = "KEYVALFAIL";
                    }
                    else if (secretkey == "KEYVALOK")
                    {
                        using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url"]))
                        {
                            SqlCommand cmd = new SqlCommand("InsertFlashingReportNew", con);
                            cmd.CommandType = CommandType.StoredProcedure;
                            con.Open();
                            cmd.Parameters.AddWithValue("@Vin", Vin);
                            cmd.Parameters.AddWithValue("@TimeStamp", Timestamp);
                            cmd.Parameters.AddWithValue("@EcuName", Ecuname);
                            cmd.Parameters.AddWithValue("@DatasetName", Datasetname);
                            cmd.Parameters.AddWithValue("@TactTime", Tacttime);
                            cmd.Parameters.AddWithValue("@FlashingStatus", Flashingstatus);
                            cmd.Parameters.AddWithValue("@Dtc", Dtc);
                            cmd.Parameters.AddWithValue("@DealerId", Workshopid);
                            // The tool serial number is the only extra value compared with the
                            // older report method.
                            cmd.Parameters.AddWithValue("@ToolSerialNo", Toolserialno);
                            int res = cmd.ExecuteNonQuery();
                            con.Close();
                            if (res > 0)
                            {
                                returnvalue = "success";
                            }
                            else
                            {
                                returnvalue = "fail";
                            }

                        }

                    }
                    else
                    {
                        returnvalue = "fail";
                    }

                }
                else
                {
                    returnvalue = "fail_token";
                }

            }
            catch (Exception ex)
            {

                returnvalue = "fail_ex";
            }
            return returnvalue;
        }

        /// <summary>
        /// Stores DTC codes with the vehicle, ECU and tool serial through
        /// InsertDtcWithToolSerialNo. The guard checks only Workshopid, Iemi, Macid, Dtc and Token,
        /// so Ecuname, Vin and Toolserialno reach the procedure as given.
        /// </summary>
        public string InsertDtcNew(string Workshopid, string Dtc, string Ecuname, string Vin, 
            string Iemi, string Macid, string Token,string Toolserialno)
        {
            if (Workshopid == null || Workshopid == "" || Iemi == null || Iemi == "" || Macid == null || Macid == "" || Dtc == null || Dtc == "" || Token == null || Token == "")
            {
                return "fail_null";
            }
            string returnvalue = "";
            try
            {
                string[] tokenvalue;

                tokenvalue = Decode(Token).Trim().Split(',');
                if (tokenvalue[0].Equals(Workshopid) && tokenvalue[1].Equals("OEM.EXAMPLE"))
                {
                    string secretkey = Security_Chk(Workshopid, Iemi, Macid, tokenvalue[3], tokenvalue[2], Token);
                    if (secretkey == "Timeout")
                    {
                        returnvalue = "Timeout";
                    }
                    else if (secretkey == "KEYVALFAIL")
                    {
                        returnvalue = "KEYVALFAIL";
                    }
                    else if (secretkey == "KEYVALOK")
                    {
                        using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url"]))
                        {
                            SqlCommand cmd = new SqlCommand("InsertDtcWithToolSerialNo", con);
                            cmd.CommandType = CommandType.StoredProcedure;
                            con.Open();
                            cmd.Parameters.AddWithValue("@WorkshopId", Workshopid);
                            cmd.Parameters.AddWithValue("@DtcCodes", Dtc);
                            cmd.Parameters.AddWithValue("@EcuName", Ecuname);
                            cmd.Parameters.AddWithValue("@Vin", Vin);
                            cmd.Parameters.AddWithValue("@Iemi", Iemi);
                            cmd.Parameters.AddWithValue("@MacId", Macid);
                            cmd.Parameters.AddWithValue("@ToolSerialNo", Toolserialno);
                            // "success" needs at least one affected row.
                            int res = cmd.ExecuteNonQuery();
                            con.Close();
                            if (res > 0)
                            {
                                returnvalue = "success";
                            }
                            else
                            {
                                returnvalue = "fail";
                            }

                        }

                    }
                    else
                    {
                        returnvalue = "fail";
                    }

                }
                else
                {
                    returnvalue = "fail_token";
                }

            }
            catch (Exception ex)
            {

                return "fail_ex";
            }
            return returnvalue;
        }
        /// <summary>
        /// Same as InsertDtcNew without the tool serial number, writing through the InsertDtc
        /// procedure. Ecuname and Vin are likewise not checked for null or empty.
        /// </summary>
        public string InsertDtc(string Workshopid, string Dtc, string Ecuname, string Vin, 
            string Iemi, string Macid, string Token)
        {
            if (Workshopid == null || Workshopid == "" || Iemi == null || Iemi == "" || Macid == null || Macid == "" || Dtc == null || Dtc == "" || Token == null || Token == "")
            {
                return "fail_null";
            }
            string returnvalue = "";
            try
            {
                string[] tokenvalue;

                tokenvalue = Decode(Token).Trim().Split(',');
                if (tokenvalue[0].Equals(Workshopid) && tokenvalue[1].Equals("OEM.EXAMPLE"))
                {
                    string secretkey = Security_Chk(Workshopid, Iemi, Macid, tokenvalue[3], tokenvalue[2], Token);
                    if (secretkey == "Timeout")
                    {
                        returnvalue = "Timeout";
                    }
                    else if (secretkey == "KEYVALFAIL")
                    {
                        returnvalue = "KEYVALFAIL";
                    }
                    else if (secretkey == "KEYVALOK")
                    {
                        using (SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["str_url"]))
                        {
                            SqlCommand cmd = new SqlCommand("InsertDtc", con);
                            cmd.CommandType = CommandType.StoredProcedure;
                            con.Open();
                            cmd.Parameters.AddWithValue("@WorkshopId", Workshopid);
                            cmd.Parameters.AddWithValue("@DtcCodes", Dtc);
                            cmd.Parameters.AddWithValue("@EcuName", Ecuname);
                            cmd.Parameters.AddWithValue("@Vin", Vin);
                            cmd.Parameters.AddWithValue("@Iemi", Iemi);
                            cmd.Parameters.AddWithValue("@MacId", Macid);
                           
                            // The row count decides between "success" and "fail". Exceptions
                            // return "fail_ex" directly from the catch.
                            int res = cmd.ExecuteNonQuery();
                            con.Close();
                            if (res > 0)
                            {
                                returnvalue = "success";
                            }
                            else
                            {
                                returnvalue = "fail";
                            }

                        }

                    }
                    else
                    {
                        returnvalue = "fail";
                    }

                }
                else
                {
                    returnvalue = "fail_token";
                }

            }
            catch (Exception ex)
            {

                return "fail_ex";
            }
            return returnvalue;
        }

    }
}
