/*
 * Holds one scan target's host and port, optional stop time and count.
 */
using System;

namespace SyveVel
{
    class ScanElement
    {
        public string host = "";
        public int port = -1;
        public DateTime? stopTime;
        public int currScanCount;
    }

} // namespace SyveVel
