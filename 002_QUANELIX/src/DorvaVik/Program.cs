/*
 * Command-line tool that tells the notification service a user's print jobs are ready. It reads an
 * email address and an optional job count, builds a query URI on SharedConstants.FentelioUriBase,
 * and sends it through FENTELIOCertWebClient, which attaches a client certificate. Web failures
 * are mapped to NotificationExitCodes values, and the process ends through Environment.Exit, so
 * callers learn the outcome from the exit status.
 */
using System;
using QUANELIX.SharedRes;
using QUANELIX.SharedRes.Classes;

namespace QUANELIX.DorvaVik
{
    using System.Net;

    using QUANELIX.Transport.Enums;

    class Program
    {
        private static void ShowHelp()
        {
            Console.WriteLine();
            Console.WriteLine("Usage:");
            Console.WriteLine("    DorvaVik.exe <email address> [<job count>]");
            Console.WriteLine();
        }

        static void Main(string[] args)
        {
            // Stays EXITCODE_NOERROR (0) unless a branch below replaces it.
            NotificationExitCodes eRet = NotificationExitCodes.EXITCODE_NOERROR;

            if (args.Length >= 1)
            {
                var email = args[0];
                // Sent as njobs=0 when no count is given.
                var numberOfJobs = 0;
                if (args.Length > 1)
                {
                    // A non-numeric or out-of-range count is an invalid command line.
                    if (!int.TryParse(args[1], out numberOfJobs))
                    {
                        ShowHelp();
                        // Environment.Exit ends the process here, so no request is made with a bad
                        // count.
                        System.Environment.Exit((int)NotificationExitCodes.EXITCODE_INVALID_COMMANDLINE);
                    }
                }

                var uri = String.Format("{0}printjobReady?email={1}&njobs={2}", SharedConstants.FentelioUriBase, Uri.EscapeDataString(email), numberOfJobs);
                Logging.GetLogger().Info("Using following URI: {0}", uri);


                try
                {
                    FENTELIOCertWebClient wc = new FENTELIOCertWebClient();
                    wc.Headers.Add("Content-Type", "application/json");
                    // DownloadData sends a GET and the response body is ignored; success means
                    // only that no exception was thrown.
                    wc.DownloadData(uri);
                }
                catch (WebException ex)
                {
                    Logging.GetLogger().Error("Error asking FENTELIO for auth: " + ex.ToString());

                    // Any WebException starts as REQUEST_FAILED; the checks below narrow it where
                    // the status allows.
                    eRet = NotificationExitCodes.EXITCODE_REQUEST_FAILED;
                    if (ex.Status == WebExceptionStatus.SecureChannelFailure)
                    {
                        eRet = NotificationExitCodes.EXITCODE_CANT_CONNECT;
                    }
                    if (ex.Status == WebExceptionStatus.ProtocolError)
                    {
                        // With ProtocolError only 400, 403 and 401 get their own codes; every
                        // other HTTP status stays REQUEST_FAILED.
                        if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.BadRequest)
                        {
                            eRet = NotificationExitCodes.EXITCODE_NOTIFICATION_ERROR_BADREQUEST;
                        }
                        else if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden)
                        {
                            eRet = NotificationExitCodes.EXITCODE_NOTIFICATION_ERROR_FORBIDDENACCESS;
                        }
                        else if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized)
                        {
                            eRet = NotificationExitCodes.EXITCODE_NOTIFICATION_ERROR_UNAUTHORIZEDUSER;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.GetLogger().Error("Fatal error while asking FENTELIO for auth: " + ex.ToString());

                    eRet = NotificationExitCodes.EXITCODE_REQUEST_FAILED;
                }
            }
            else
            {
                eRet = NotificationExitCodes.EXITCODE_INVALID_COMMANDLINE;
                ShowHelp();
            }

            System.Environment.Exit((int)eRet);
        }
    }
}
