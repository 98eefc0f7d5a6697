/*
 * Blocks the worker thread for the context's WaitTime in milliseconds, then records its full time
 * so progress advances. It always returns true.
 */
using System.Threading;

namespace Bratazo.Tools
{
    class WaitRestart : SequenceItem
    {
        private IWaitRestartContext context;

        public WaitRestart(IWaitRestartContext context)
        {
            action = "wait for restart ...";
            error = "wait for restart failed";
            this.context = context;
        }

        public override bool Execute()
        {
            Thread.Sleep(context.WaitTime);

            time = EstimatedTime();

            return true;
        }
    }
}
