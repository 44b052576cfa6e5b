/*
 * Operations for a SAN job on top of BaseOperations; the job is exposed as job_san, and
 * RegisterStorages always returns true.
 */
using zenmerio.rdr.common;
using zenmerio.rdr.domain.models;
using zenmerio.rdr.ueb.models;
using zenmerio.rdr.hyperv;
using zenmerio.rdr.vmware;

namespace rdrjob.Management
{
    internal class San_Operations : BaseOperations
    {
        private job_san _jobSan
        {
            // The as cast yields null when the job given to the constructor is not a job_san.
            get { return _job as job_san; }
        }

        public San_Operations(job job) : base(job)
        { }

        public bool RegisterStorages()
        {
            return true;
        }
    }
}
