/*
 * Command-line tool that asks a server to sync users and turns the result into a process exit
 * code. It takes exactly one URL argument and keeps only its scheme, host and port. It then sends
 * a GET request to a fixed sync path, authenticated with the process's own credentials. The JSON
 * reply becomes a UsersSyncResponseDTO whose status selects the console message, the log entry and
 * the exit code. Argument and URL errors exit at once, while request failures are caught and
 * mapped to an exit code returned at the end.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using QUANELIX.SharedRes.Classes;
using QUANELIX.Transport.Enums;
using QUANELIX.Transport.Models;

namespace QUANELIX.FENTELIOUserSync
{
    internal class Program
    {
        static void Main(string[] args)
        {
            //ExitCode zum Start auf "Erfolg" setzen
            var exitCode = UsersSyncExitCodes.EXITCODE_NOERROR;

            //Programmparamter
            Console.WriteLine("{0}", AppDomain.CurrentDomain.FriendlyName);
            // Environment.Exit ends the process here, so no later line runs without exactly one
            // argument.
            if (args.Length != 1)
            {
                Console.WriteLine("\nError: Invalid Parameter");
                Console.WriteLine("Usage: {0} <TPMPS-URL>", AppDomain.CurrentDomain.FriendlyName);
                Logging.GetLogger().Error("No parameter or too many parameters given");
                exitCode = UsersSyncExitCodes.EXITCODE_CREATING_REQUEST_ERROR;

                Environment.Exit((int)exitCode);
            }

            Uri Url = null;
            try
            {
                // A malformed or relative string throws and exits, so Url is non-null after this
                // block.
                Url = new Uri(args[0]);
            }
            catch (Exception ex)
            {
                Console.WriteLine("\nError: Could not parse URL:\n{0}", ex.ToString());
                Logging.GetLogger().Error("Error: Could not parse URL:{0}", ex.ToString());
                exitCode = UsersSyncExitCodes.EXITCODE_CREATING_REQUEST_ERROR;

                Environment.Exit((int)exitCode);
            }

            UsersSyncResponseDTO responseDTO = null;
            var client = new WebClient();
            // Authenticates with the credentials of the account the process runs under.
            client.Credentials = CredentialCache.DefaultNetworkCredentials;

            try
            {
                // This callback applies to the whole process: a server certificate is accepted
                // only when the TLS check reports no errors, otherwise OpenRead throws a
                // WebException.
                ServicePointManager.ServerCertificateValidationCallback =
                    delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                    {
                        return sslPolicyErrors == SslPolicyErrors.None;
                    };

                string Destination = Url.GetLeftPart(UriPartial.Authority) + "/LorroRo/v1/FENTELIOSyncUsers";

                Logging.GetLogger().Info("Starting request for URI {0}", Destination);
                Stream data = client.OpenRead(Destination);
                var reader = new StreamReader(data);
                // The whole body is read before parsing; a body that cannot be deserialized throws
                // and falls to the general catch below.
                responseDTO = JsonConvert.DeserializeObject<UsersSyncResponseDTO>(reader.ReadToEnd());

                switch(responseDTO.status)
                {
                    case UsersSyncResponseDTO.NoError:
                        Console.WriteLine("\nSuccess: {0} users synced", responseDTO.syncedUsersCount);
                        Logging.GetLogger().Info("Success: {0}", JsonConvert.SerializeObject(responseDTO));
                        exitCode = UsersSyncExitCodes.EXITCODE_NOERROR;
                        break;

                    case UsersSyncResponseDTO.ErrUnknown:
                        Console.WriteLine("\nRequest failed. LorroRo-Server returned error. ({0} users synced)", responseDTO.syncedUsersCount);
                        Logging.GetLogger().Error("Request failed: {0}", JsonConvert.SerializeObject(responseDTO));
                        exitCode = UsersSyncExitCodes.EXITCODE_UPDATE_REQUEST_FAILED;
                        break;

                    case UsersSyncResponseDTO.ErrDomainNotRegistered:
                        Console.WriteLine("\nRequest failed. Domain is not registered properly. ({0} users synced)", responseDTO.syncedUsersCount);
                        Logging.GetLogger().Error("Request failed: {0}", JsonConvert.SerializeObject(responseDTO));
                        exitCode = UsersSyncExitCodes.EXITCODE_UPDATE_REQUEST_FAILED;
                        break;

                    default:
                        // Placeholder {0} takes the count and {1} the status, so the arguments
                        // appear in the same order as in the other messages.
                        Console.WriteLine("\nRequest failed. Unexpected status code: {1}. ({0} users synced)", responseDTO.syncedUsersCount, responseDTO.status);
                        Logging.GetLogger().Error("Request status unknown: {0}", JsonConvert.SerializeObject(responseDTO));
                        exitCode = UsersSyncExitCodes.EXITCODE_UPDATE_REQUEST_FAILED;
                        break;
                }

            }
            catch (WebException ex)
            {
                Console.WriteLine("\nRequest failed:\n{0}", ex.Message);
                Logging.GetLogger().Error("Web-Exception occured: {0}", ex.ToString());
                exitCode = UsersSyncExitCodes.EXITCODE_UPDATE_REQUEST_FAILED;
            }
            catch(Exception ex)
            {
                Console.WriteLine("\nError: \n{0}", ex.Message);
                Logging.GetLogger().Error("General Exception occured: {0}", ex.ToString());
                exitCode = UsersSyncExitCodes.EXITCODE_CREATING_REQUEST_ERROR;
            }

            // Every outcome of the request, whether success or a handled failure, leaves through
            // this single exit.
            Environment.Exit((int)exitCode);
        }
    }
}
