/*
 * Pushes the list of users read from the directory at the configured LDAP URL to the remote
 * usersSync endpoint. This happens only when the directory's change timestamp differs from the one
 * stored under LastSync in web.config. The request carries the configured LorroRoUrl and the TLS
 * certificate that URL currently presents; missing settings or an unreadable certificate give 500.
 * After a successful call, the remote count and status are passed back and the new timestamp is
 * written to LastSync, which lets later calls skip when nothing has changed.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Web.Http;
using QUANELIX.SharedRes.Classes;
using QUANELIX.LorroRo.Tools;
using QUANELIX.Transport.Models;


namespace QUANELIX.LorroRo.Controllers
{
    [RoutePrefix("v1")]
    public class UserSyncController : ApiController
    {
        [Route("FENTELIOSyncUsers")]
        [HttpGet]
        [Authorize()]
        public HttpResponseMessage FENTELIOSyncUsers()
        {
            Logging.GetLogger().Trace("Request FENTELIOSyncUsers");

            // Uses the same identity gate as registration; a refused identity gets a bare 401.
            if (!TPMPSRegistrationController.IsAuthorizedIdentity(Request))
            {
                return new HttpResponseMessage(HttpStatusCode.Unauthorized);
            }

            UTF8Encoding encoding = new UTF8Encoding();

            // objReply will be deserialized to UsersSyncResponseDTO in case of success (status = TPMPSUsersSyncRes.OkUsersSynced)
            UsersSyncResponseDTO objReply = new UsersSyncResponseDTO();
            // Filled only from the remote reply; objReply is what the caller receives.
            UsersSyncResponseDTO objResponse = null;

            UsersSyncDTO usersSyncReq = new UsersSyncDTO();


            usersSyncReq.serverAddress = ConfigurationManager.AppSettings["LorroRoUrl"];
            
            // The timestamp stored by the last successful run, written at the end of this method.
            string DirtyDate = ConfigurationManager.AppSettings["LastSync"];
            string ldapUrl = ConfigurationManager.AppSettings["LDAPUrl"];

            if (usersSyncReq.serverAddress == null || usersSyncReq.serverAddress == "")
            {
                Logging.GetLogger().Error("No LorroRoUrl specified in Web.config");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }

            if (ldapUrl == null || ldapUrl == "")
            {
                Logging.GetLogger().Error("No LDAPUrl specified in Web.config");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }

            // let's read out server ssl cert
            usersSyncReq.serverCert = IISUtil.GetSSLServerCertificate(usersSyncReq.serverAddress);
            // The server certificate presented at LorroRoUrl is sent along; if it cannot be read,
            // the sync stops.
            if (usersSyncReq.serverCert == null)
            {
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }

            // let's fetch users and dirty date
            AccountManagement adam = new AccountManagement(ldapUrl);
            // The directory's change timestamp for this server address; null means there is
            // nothing to sync.
            DateTime? newDirtyDate = adam.GetDirtyDate(usersSyncReq.serverAddress);

            Logging.GetLogger().Trace("comparing adam sync time <{1}> with web.config sync time: <{0}>",
                string.IsNullOrEmpty(DirtyDate) ? "N/A" : DirtyDate,
                !newDirtyDate.HasValue ? "N/A" : newDirtyDate.ToString());

            // check adam sync time against our time to avoid usersSync with FENTELIO on every 30 seconds cron!!!
            DateTime ourLastSync = DateTime.MinValue;
            try
            {
                // DateTime.Parse throws for a missing or malformed LastSync. ourLastSync then
                // stays DateTime.MinValue, which differs from any real timestamp, so the sync goes
                // ahead.
                ourLastSync = DateTime.Parse(DirtyDate);
            }
            catch (Exception ex)
            {
                Logging.GetLogger().Warn("can't parse last sync time from web.config. using current time and continuing with sync... Exception: {0}", ex.ToString());
            }

            // Only an exact match skips the sync: a stored value one second older or one second
            // newer than the directory's timestamp both lead to a call.
            if (!newDirtyDate.HasValue || ourLastSync.CompareTo(newDirtyDate) == 0)
            {
                Logging.GetLogger().Info("FENTELIOSyncUsers not called because DirtyDate is empty or already known: {0}", !newDirtyDate.HasValue ? "null" : newDirtyDate.ToString());
                objReply.syncedUsersCount = 0;
                objReply.status = (uint)TPMPSUsersSyncRes.OkUsersSynced;

                // we need to return OK because otherwise ADRMS will stop calling repeatedly
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new ObjectContent<UsersSyncResponseDTO>(objReply, new System.Net.Http.Formatting.JsonMediaTypeFormatter())
                };
            }


            Logging.GetLogger().Trace("FENTELIOSyncUsers fetching users from {0}", ldapUrl);

            // A null list is treated as a failure, while an empty list still goes on and sends no
            // users.
            IEnumerable<string> allUsers = adam.GetTPMPSUsers();
            if (allUsers == null)
            {
                Logging.GetLogger().Trace("FENTELIOSyncUsers found no users -> InternalServerError");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }

            foreach (var user in allUsers)
            {
                // there must be a valid email address!
                if (string.IsNullOrEmpty(user))
                {
                    Logging.GetLogger().Warn("FENTELIOSyncUsers skipping empty email address! Check Adam content!");
                    continue;
                }

                Logging.GetLogger().Trace("FENTELIOSyncUsers adding email to list {0}", user);
                usersSyncReq.usersList.Add(new UserDTO(user));
            }


            // let's call FENTELIO with the list of users ...
            // package users list to JSON and create HTTP Request
            FENTELIOCertWebClient client = new FENTELIOCertWebClient();
            try
            {
                Logging.GetLogger().Trace("FENTELIOSyncUsers sending request to <{0}> with content {1}", "https://api.vendor.example/fentelio/v1/usersSync", Newtonsoft.Json.JsonConvert.SerializeObject(usersSyncReq));
                client.Headers.Add("Content-Type", "application/json");
                // Posts the UTF-8 JSON of usersSyncReq; the reply is decoded as UTF-8 and
                // deserialized into objResponse.
                Byte[] response = client.UploadData("https://api.vendor.example/fentelio/v1/usersSync", encoding.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(usersSyncReq)));
                objResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<UsersSyncResponseDTO>(encoding.GetString(response));
                Logging.GetLogger().Trace("FENTELIOSyncUsers result: <{0}>", encoding.GetString(response));

            }
            catch (WebException ex)
            {
                Logging.GetLogger().Error("Error asking FENTELIO for auth: " + ex.ToString());
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
            catch (Exception ex)
            {
                Logging.GetLogger().Error("Fatal error while asking FENTELIO for auth: " + ex.ToString());
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
            finally
            {
                // Runs on every path through the try, including the returns inside the catch
                // blocks.
                client.Dispose();
            }

            // and just fill in DTO for web.client in TPS (or whatever client...)
            objReply.syncedUsersCount = objResponse.syncedUsersCount;
            // Count and status are forwarded exactly as the remote side sent them.
            objReply.status = objResponse.status;

            // finally save new last dirty time in web.config
            try
            {
                Logging.GetLogger().Trace("writing last dirty flag to web.config...");
                System.Configuration.Configuration rootWebConfig = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration(System.Web.HttpContext.Current.Request.ApplicationPath);
                System.Configuration.KeyValueConfigurationElement lastSync = rootWebConfig.AppSettings.Settings["LastSync"];
                Logging.GetLogger().Trace("changing LastSync in web.config from <{0}> to new value <{1}>", lastSync != null ? lastSync.Value : "N/A", newDirtyDate);
                rootWebConfig.AppSettings.Settings.Remove("LastSync");
                // The timestamp is stored in DateTime.ToString form and read back by
                // DateTime.Parse at the top of this method on the next call.
                rootWebConfig.AppSettings.Settings.Add("LastSync", newDirtyDate.ToString());
                rootWebConfig.Save();
            }
            catch (Exception ex)
            {
                // A failed write does not change the reply; the next call will see the old
                // LastSync and sync again.
                Logging.GetLogger().Warn("Could not save dirty flag to web.config. UserSynch may be executed too often. Error: " + ex.ToString());
            }

            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ObjectContent<UsersSyncResponseDTO>(objReply, new System.Net.Http.Formatting.JsonMediaTypeFormatter())
            };
        }
    }
}
