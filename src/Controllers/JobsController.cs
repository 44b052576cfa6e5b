/*
 * Exposes HTTP endpoints under api/jobs for reading the process-wide job status, pausing, resuming
 * or cancelling the running job, and fetching the live step tree. Each handler only delegates,
 * either to static Program members or to the SessionManager singleton, and returns a short text or
 * object reply.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using rdrjob.Management;
using System.Web.Http;

namespace rdrjob.Controllers
{
    public class JobsController : ApiController
    {
        [HttpGet, Route("api/jobs/status")]
        public HttpResponseMessage Status()
        {
            return Request.CreateResponse(HttpStatusCode.OK, Program.Status.ToString());
        }

        [HttpGet, Route("api/jobs/pause")]
        public HttpResponseMessage Pause()
        {
            Program.SetJobPause();
            return Request.CreateResponse(HttpStatusCode.OK, "Job paused");
        }

        [HttpGet, Route("api/jobs/resume")]
        public HttpResponseMessage Resume()
        {
            Program.SetJobContinue();
            return Request.CreateResponse(HttpStatusCode.OK, "Job resume");
        }

        [HttpDelete, Route("api/jobs/cancel")]
        public HttpResponseMessage Cancel()
        {
            // SetJobCancel runs on a background task, so "Job Cancelled" is sent without waiting
            // for the cancellation work to finish.
            Task.Factory.StartNew(() =>
            {
                Program.SetJobCancel();
            });

            return Request.CreateResponse(HttpStatusCode.OK, "Job Cancelled");
        }

        [HttpGet, Route("api/jobs/monitor")]
        public object Monitor()
        {
            // The dynamic result carries the server type and the root step tree, and the Web API
            // formatter serializes it.
            var result = SessionManager.GetInstance().GetTaskStep();
            return result;
        }
    }
}
