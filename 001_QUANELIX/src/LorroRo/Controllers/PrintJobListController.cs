using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using System.Collections.Generic;
using QUANELIX.SharedRes.Models;
using QUANELIX.SharedRes.Classes;
using QUANELIX.SharedRes.Exceptions;
using QUANELIX.LorroRo.Models;
using System.IO;
using System.Net.Http.Headers;
using System;
using System.Linq;
using QUANELIX.SharedRes.Certificates;

namespace QUANELIX.LorroRo.Controllers
{
	/// <summary>
	/// Every action here resolves the caller through DetermineUser, so the controller only works
	/// where the authorize attribute has already set HttpContext.Current.User from a certificate or
	/// proxy header.
	/// </summary>
	[CertifiedMobilePrintUserAuthorize]
	[RoutePrefix("v1")]
	public class PrintJobListController : ApiController
	{
		/// <summary>
		/// One static repository serves all requests, so whatever PrintJobRepository holds is
		/// shared across threads and users.
		/// </summary>
		static readonly IPrintJobRepository repository = new PrintJobRepository();
		
		/// <summary>
		/// returns the email identity to be used
		/// </summary>
		private string DetermineUser()
		{
			// The identity name is used as the mailbox key for every repository call; all jobs are
			// looked up per email.
			string email = HttpContext.Current.User.Identity.Name;
			
			// when certificate is Active Directory based remove CN= from beginning
			if (email.StartsWith("CN=", true, null)) email = email.Remove(0, "CN=".Length);
			
			Logging.GetLogger().Trace("using email from certificate/DMZ proxy header identity <{0}>", email);
			return email;
		}
		
		/// <summary>
		/// GetAllPrintJobs gets a list of all available print jobs
		/// </summary>
		/// <returns>list of jobinfos matching the request</returns>
		[Route("printJobList")]
		public IEnumerable<JobInfo> GetAllPrintJobs()
		{
			Logging.GetLogger().Trace("Request printJobList");
			
			try {
				string email = DetermineUser();

				// An empty identity gives 400 here, while the other actions answer 500 for the
				// same case. The catch below passes it on unchanged.
				if (String.IsNullOrEmpty(email)) {
					throw new HttpResponseException(HttpStatusCode.BadRequest);
				}
				
				// UserNotAllowedException from the repository becomes 403; any other failure
				// becomes a bare 500 with no body.
				return repository.GetAll(email);
			} catch (HttpResponseException)
			{
				throw;
			} catch (UserNotAllowedException exp)
			{
				Logging.GetLogger().Warn("Exception in printJobList: {0}", exp.ToString());
				throw new HttpResponseException( HttpStatusCode.Forbidden );
			} 
			catch(Exception exp) {
				Logging.GetLogger().Error("Exception in printJobList: {0}", exp.ToString());
				throw new HttpResponseException( HttpStatusCode.InternalServerError );
			}
		}
		

		/// <summary>
		/// GetPrintJobInfo gets the information of a print job
		/// </summary>
		/// <param name="name">the job name</param>
		/// <returns>jobinfo of the named job</returns>
		[ResponseType(typeof(JobInfo))]
		[Route("printJobInfo")]
		[HttpGet]
		public IHttpActionResult GetPrintJobInfo(string name)
		{
			Logging.GetLogger().Trace("Request printJobInfo?name={0}", name);
			
			try {

				string email = DetermineUser();
				// Only the exact empty string is rejected here; a null name would already have
				// failed inside DetermineUser and reached the general catch.
				if (email == "") {
					return InternalServerError();
				}
				
				// A null job means the name is unknown for this email, so another user's job name
				// also yields 404 rather than 403.
				JobInfo job = repository.Get(email, name);
				if (job == null) {
					Logging.GetLogger().Error("JobInfo of nonexisting print job requested: {0} of user {1}", name, email);
					return NotFound();
				}
				return Ok(job);
			} 
			catch (UserNotAllowedException exp)
			{
				Logging.GetLogger().Warn("Exception in getPrintJob: {0}", exp.ToString());
				throw new HttpResponseException( HttpStatusCode.Forbidden );
			} 
			catch(Exception exp) {
				Logging.GetLogger().Error("Exception in prinJobIno: {0}", exp.ToString());
				return InternalServerError(exp);
			}
		}

		/// <summary>
		/// GetCancelPrintJob deletes/cancel a print job - this is a logical delete for now!
		/// </summary>
		/// <param name="name">the job name</param>
		/// <returns>status</returns>
		[Route("deletePrintJob")]
		public IHttpActionResult GetCancelPrintJob(string name)
		{
			Logging.GetLogger().Trace("Request deletePrintJob?name={0}", name);
			
			try {

				string email = DetermineUser();
				if (String.IsNullOrEmpty(email)) {
					return InternalServerError();
				}
				
				// The job is looked up first so a missing job gives 404 instead of relying on
				// Remove to report it.
				JobInfo job = repository.Get(email, name);
				if (job == null) {
					Logging.GetLogger().Error("print job to be deleted was not found for user <{0}> and job <{1}>", email, name);
					return NotFound();
				}
				repository.Remove(email, name);
				return Ok();
				
			} catch (UserNotAllowedException exp)
			{
				Logging.GetLogger().Warn("Exception in getPrintJob: {0}", exp.ToString());
				throw new HttpResponseException( HttpStatusCode.Forbidden );
			} 
			catch(Exception exp) {
				Logging.GetLogger().Error("Exception in deletePrintJob: {0}", exp.ToString());
				return InternalServerError(exp);
			}
		}
		
		/// <summary>
		/// starts download of a print job
		/// </summary>
		/// <param name="name">the name of a print job that belongs to this user</param>
		/// <returns>status</returns>
		[Route("getPrintJob")]
		public HttpResponseMessage GetPrintJobData(string name)
		{
			Logging.GetLogger().Trace("Request getPrintJob?name={0}", name);

			try {
				
				string email = DetermineUser();
				if (email == "") {
					throw new HttpResponseException( HttpStatusCode.InternalServerError );
				}
			
				JobInfo job = repository.Get(email, name);
				if (job == null) {
					string msg = string.Format("print job to be downloaded was not found for user <{0}> and job <{1}>", email, name);
					Logging.GetLogger().Error(msg);
					return Request.CreateResponse(HttpStatusCode.NotFound, msg);
				}

				// do we have a range header to evaluate?
				RangeHeaderValue rangeHdr = Request.Headers.Range;
				// Null start and end mean the whole file; only the first range of a multi-range
				// header is honoured, and either bound may be null for open-ended ranges such as
				// "bytes=500-".
				long? start = null;
				long? end = null;
				if (rangeHdr != null) {
					start = rangeHdr.Ranges.First().From;
					end = rangeHdr.Ranges.First().To;
					Logging.GetLogger().Trace("Partial download requestet: From: <{0}>  To: <{1}> for user <{2}> of file <{3}>", start, end, email, name);
				} else {
					Logging.GetLogger().Trace("Full download requestet for user <{0}> of file <{1}>", email, name);
				}

				// Both flags are filled in by the repository through ref; isComplete selects 200
				// versus 206 and isFinalPart drives the X-Status header.
				bool isComplete = false;
				bool isFinalPart = false;
				
				// repository has to get this stream, thats why I pass those two boolens as reference
				MemoryStream ms = repository.GetPartialDownload(email, name, start, end, ref isComplete, ref isFinalPart);
				HttpResponseMessage result = new HttpResponseMessage {
					StatusCode = isComplete ? HttpStatusCode.OK : HttpStatusCode.PartialContent,
					Content = new StreamContent(ms)  
				};
				
				// X-File-Size carries the full job size so a client fetching in ranges knows when
				// to stop, e.g. 3000000 bytes fetched in 1MB parts needs three requests.
				result.Content.Headers.Add("X-File-Size", job.FileSize.ToString());
				result.Content.Headers.Add("X-Status", isFinalPart ? "finished" : "partial");
				result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
				ContentDispositionHeaderValue cdhv = new ContentDispositionHeaderValue("attachment"); 
				cdhv.FileName = name;
				result.Content.Headers.ContentDisposition = cdhv;

				return result;
			} catch (UserNotAllowedException exp)
			{
				Logging.GetLogger().Warn("Exception in getPrintJob: {0}", exp.ToString());
				return Request.CreateErrorResponse(HttpStatusCode.Forbidden, "User license check failed");
			} 
			catch (ArgumentOutOfRangeException rnge) {
				string msg = string.Format("Requested file size exceeds internal limit of 1MB. \n{0}", rnge.ToString());
				Logging.GetLogger().Error(msg);
				return Request.CreateResponse(HttpStatusCode.BadRequest, msg);
			}
			catch(Exception exp) {
				Logging.GetLogger().Error("Exception in getPrintJob: {0}", exp.ToString());
				return Request.CreateResponse(HttpStatusCode.InternalServerError, "File could not be downloaded. Error: " + exp.Message);
			}
		}
		
	}	
}
