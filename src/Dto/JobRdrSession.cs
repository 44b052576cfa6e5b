/*
 * A data shape for one job run: its identifiers, start time, optional end time and result text. It
 * also holds the root JobStep tree in detail, along with trace, operation and asset tag strings.
 */
using System;
using rdrjob.Management;

namespace rdrjob.Dto
{
    public class JobRdrSession
    {
        public int id { get; set; }
        public int job_id { get; set; }
        public string job_name { get; set; }
        public DateTime start_time { get; set; }
        public DateTime? end_time { get; set; }
        public string result { get; set; }

        public JobStep detail { get; set; }
        public string debug_trace { get; set; }
        public string operation { get; set; }
        public string asset_tag { get; set; }
    }
}
