// Stand-in for rdrd, the recovery service, which can't be had: it serves the jobs of a JSON file
// to rdrjob, takes its status and compliance updates and its finished sessions, and keeps them in
// memory while it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Http;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Owin;
using zenmerio.rdr.domain.dtos;
using zenmerio.rdr.domain.models;

namespace rdrd
{
    internal static class Program
    {
        internal static readonly object Lock = new object();
        internal static List<job> Jobs;
        internal static int LastSessionId;

        private static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: rdrd <jobs.json> [url]");
                Environment.Exit(2);
            }

            Jobs = JsonConvert.DeserializeObject<List<job>>(File.ReadAllText(args[0]));
            string url = args.Length > 1 ? args[1] : "http://localhost:8090/";
            using (WebApp.Start<Startup>(url))
            {
                Console.WriteLine("rdrd listening on " + url);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>The first declared name of an enum value, where several names share it.</summary>
        internal static string Name(Enum value) =>
            value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static).First(f => Equals(f.GetValue(null), value)).Name;
    }

    public class Startup
    {
        public void Configuration(IAppBuilder appBuilder)
        {
            var config = new HttpConfiguration();
            config.MapHttpAttributeRoutes();
            appBuilder.UseWebApi(config);
        }
    }

    public class JobsController : ApiController
    {
        [HttpGet, Route("api/jobs/{id:int}")]
        public IHttpActionResult GetJob(int id)
        {
            lock (Program.Lock)
            {
                job job = Program.Jobs.FirstOrDefault(j => j.id == id);
                return job == null ? (IHttpActionResult)NotFound() : Ok(job);
            }
        }

        [HttpPut, Route("api/jobs/status")]
        public IHttpActionResult UpdateStatus(int jobid, JobStatus status, [FromBody] List<VMDto> vms)
        {
            lock (Program.Lock)
            {
                job job = Program.Jobs.FirstOrDefault(j => j.id == jobid);
                if (job == null)
                    return NotFound();

                job.status = status;
                foreach (VMDto dto in vms ?? new List<VMDto>())
                {
                    vm vm = job.vms.FirstOrDefault(v => v.id == dto.id);
                    if (vm != null)
                    {
                        vm.vm_ref = dto.vm_ref;
                        vm.is_failover = dto.is_failover;
                    }
                }
                return Ok();
            }
        }

        [HttpPut, Route("api/jobs/updatecompliance")]
        public IHttpActionResult UpdateCompliance([FromBody] job update)
        {
            lock (Program.Lock)
            {
                job job = Program.Jobs.FirstOrDefault(j => j.id == update.id);
                if (job == null)
                    return NotFound();

                foreach (vm sent in update.vms ?? new List<vm>())
                {
                    vm vm = job.vms.FirstOrDefault(v => v.id == sent.id);
                    if (vm != null)
                    {
                        vm.last_rt = sent.last_rt;
                        vm.last_rp = sent.last_rp;
                    }
                }
                return Ok();
            }
        }

        [HttpPost, Route("api/sessions")]
        public job_session PostSession([FromBody] job_session session)
        {
            lock (Program.Lock)
            {
                session.id = ++Program.LastSessionId;
                Console.WriteLine($"session {session.id}: job {session.job_id} {Program.Name(session.operation)} {Program.Name(session.result)}");
                return session;
            }
        }
    }
}
