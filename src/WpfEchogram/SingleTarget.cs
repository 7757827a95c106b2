// The project's own SingleTarget, missing from the first commit; written from its
// caller, BackgroundLayer (target list and TS histogram).
using System;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    /// <summary>
    /// One detected single target as kept in BackgroundLayer's target list: the ping it came in
    /// and its echo trace. The list is handed out as "TargetData".
    /// </summary>
    public class SingleTarget
    {
        private readonly ulong time;
        private readonly StructEchoTrace trace;

        public SingleTarget(ulong time, int ping, StructEchoTrace trace)
        {
            this.time = time;
            Ping = ping;
            this.trace = trace;
        }

        /// <summary>Ping number the target was detected in.</summary>
        public int Ping { get; private set; }

        /// <summary>Compensated target strength in dB.</summary>
        public double TSComp
        {
            get { return trace.TSComp; }
        }
    }
}
