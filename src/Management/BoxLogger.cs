/*
 * Writes a start log entry when created and an end entry on Dispose, so a using block brackets its
 * work.
 */
using System;
using zenmerio.rdr.common;

namespace rdrjob.Management
{
    class BoxLogger : IDisposable
    {
        private readonly String _name;

        public BoxLogger(string name)
        {
            this._name = name;
            Logger.Information($"Start ({name})");
        }

        public void Dispose()
        {
            Logger.Information($"End ({_name})");
        }


    }
}
