using System;
using System.Diagnostics;

namespace Utility
{
    public class PerfCounterInfo : IDisposable
    {
        public string englishCounterName = "";
        public PerformanceCounter pc = null;

        public void Dispose()
        {
            if (pc != null) {
                pc.Dispose();
                pc = null;
            }
        }
    }
}
