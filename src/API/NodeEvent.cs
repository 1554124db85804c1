using System;

namespace TempReport.API
{
    /// <summary>
    /// One node event as getNodeEvents reads it from the NodeEvents table.
    /// </summary>
    public class NodeEvent
    {
        public int SerialNumber { get; set; }
        public string Name { get; set; }
        public DateTime Time { get; set; }
        public string Data { get; set; }
    }
}
