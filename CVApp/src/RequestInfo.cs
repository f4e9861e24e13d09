/*
 * Trace record for one request; the Guid and arrival time are set at creation, and the controller
 * fills in the rest.
 */
using System;

namespace CVApp
{
    class RequestInfo
    {
        public RequestInfo()
        {
        }

        public Guid RefId { get; set; } = Guid.NewGuid();
        public string Client { get; set; }
        public DateTime RequestTime { get; set; } = DateTime.Now;
        public int Size { get; set; }
        public TimeSpan ProcessingTime { get; set; }

        public Exception Error { get; set; }
    }
}
