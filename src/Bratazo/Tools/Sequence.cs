/*
 * Runs a list of steps one after another on a background thread and exposes progress, the current
 * action and the first error for a UI to poll. Start sums each step's estimate and starts Handler,
 * which calls Execute. Handler clears the thread field at the end, and that is what makes IsActive
 * report false.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Bratazo.Tools
{
    class Sequence
    {
        Thread thread = null;

        List<SequenceItem> items = new List<SequenceItem> ();
        
        int totalTime = 0;
        int estimatedTime = 0;

        string currentAction = "";
        string currentError = null;

        public void Add (SequenceItem item)
        {
            items.Add (item);
        }

        public void Execute()
        {
            bool ok = true;

            currentError = null;
            currentAction = "";
            // The loop stops at the first step that returns false; its error text is stored before
            // the throw so GetCurrentError can report it.
            foreach (SequenceItem item in items)
            {
                currentAction = item.action;
                ok = item.Execute();
                if (!ok)
                {
                    currentError = item.error;
                    throw new Exception("CSequence - failed to execute sequence");
                }
            }

        }

        public void Start()
        {
            // A second Start while a run is active is ignored.
            if (thread != null)
                return;

            estimatedTime = 0;
            foreach(SequenceItem item in items) 
            {
                item.ResetTime();
                estimatedTime += item.EstimatedTime();
            }

            totalTime = 0;

            thread = new Thread(new ThreadStart(Handler));
            thread.Start();
        }

        public double GetProgress()
        {
			int time = 0;
			foreach(SequenceItem item in items) 
			{
				time += item.ElapsedTime();
				
			}
			// Each finished step reports its whole estimate. With six steps of weight 1 and three
			// done, the result is 100 * 3 / 6 = 50.
			return 100 * ((double)time / estimatedTime);
		}

		public bool IsActive()
		{
            return (thread != null);
        }

        public string GetCurrentAction()
        {
            return currentAction;
        }

        public bool GetCurrentError(ref string error)
        {
            if (currentError == null)
                return false;

            error = currentError;

            return true;
        }

        private void Handler ()
		{
			try
			{
				Execute();
			}
			
			catch
			{
			}

			thread = null;
		}
	}
}
