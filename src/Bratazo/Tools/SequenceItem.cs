/*
 * Base class for sequence steps. Subclasses override Execute and set time to EstimatedTime when
 * they finish, so ElapsedTime jumps from 0 to the full estimate of 1.
 */
namespace Bratazo.Tools
{
    class SequenceItem
    {
        public string action = "t.b.d";
        public string error = "error";

        protected int time = 0;

        public virtual bool Execute()
        {
            return false;
        }

        public virtual int EstimatedTime()
        {
            return 1;
        }

        public virtual int ElapsedTime()
        {
            return time;
        }

        public virtual void ResetTime()
        {
            time = 0;
        }
    }
}
