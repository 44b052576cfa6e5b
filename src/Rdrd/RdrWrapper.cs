/*
 * Calls an HTTP JSON service, whose base address comes from the httprdrd app setting, to fetch a
 * job, update its status or compliance, and post a session. Each method blocks on the async call
 * through Result. GetJob returns null when the status is not a success, while the other methods
 * throw an Exception that carries the reason phrase.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.models;
using zenmerio.rdr.domain.dtos;


namespace rdrjob.Rdrd
{
    public class RdrWrapper
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Five minutes, applied to every request made through this client.
        /// </summary>
        private readonly TimeSpan _httpTimeout = new TimeSpan(0, 5, 0);

        public RdrWrapper()
        {
            var url = ConfigurationManager.AppSettings["httprdrd"];
            _httpClient = new HttpClient { Timeout = _httpTimeout, BaseAddress = new Uri(url) };
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            if (Environment.OSVersion.Platform != PlatformID.Unix)
                _httpClient.BaseAddress = new Uri(url);
        }

        public job GetJob(int jobid)
        {
            var response = _httpClient.GetAsync($"api/jobs/{jobid}").Result;
            if (response.IsSuccessStatusCode)
                return response.Content.ReadAsAsync<job>().Result;
            return null;
        }

        public void UpdateJobStatus(int jobid, JobStatus status, List<VMDto> vms)
        {
            // The status enum goes into the query string as its ToString text, and the VM list is
            // sent as the JSON body.
            var response = _httpClient.PutAsJsonAsync($"api/jobs/status?jobid={jobid}&status={status}", vms).Result;
            if (!response.IsSuccessStatusCode)
                throw new Exception(response.ReasonPhrase);
        }

        public void UpdateJobRxo(job job)
        {
            var response = _httpClient.PutAsJsonAsync($"api/jobs/updatecompliance", job).Result;
            if (!response.IsSuccessStatusCode)
                throw new Exception(response.ReasonPhrase);
        }
                             
        public job_session PostJobSession(job_session session)
        {
            var response = _httpClient.PostAsJsonAsync("api/sessions", session).Result;
            if (!response.IsSuccessStatusCode)
                throw new Exception(response.ReasonPhrase);
            // Returns the server's response body deserialized into a new object, not the session
            // that was passed in.
            return response.Content.ReadAsAsync<job_session>().Result;
        }
    }
}
