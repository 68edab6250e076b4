/*
 * Derives three periodic events from one NetMQ timer that fires every basicInterval milliseconds.
 * Each firing adds basicInterval to a running total, and each event is raised when that total is a
 * multiple of its own interval. Start and Stop only toggle the underlying timer.
 */
using NetMQ;
using Bravevia.Phoenix.Framework;

namespace NcStudioSvc
{
    public class MajorTimer : AbstractMajorTimer
    {
        public MajorTimer(NetMQTimer timer, int basicInterval, int innerInterval, int interval, int idleInterval)
        {
            this.ThrowRequires(basicInterval > 0 && innerInterval > 0 && interval > 0 && idleInterval > 0, "MajorTimer Internal == 0");
            
            mqTimer = timer;
            this.basicInterval = (uint) basicInterval;
            InnerInterval = (uint)innerInterval;
            Interval = (uint)interval;
            IdleInterval = (uint) idleInterval;

            mqTimer.Elapsed += OnTimer;
        }
        
        private void OnTimer(object sender, NetMQTimerEventArgs e)
        {
            // With SvcApplication's values 50, 50, 150 and 200, inner ticks fire on every call,
            // normal ticks at 150, 300 and so on, and idle ticks at 200, 400 and so on. At 600 all
            // three fire, in inner, normal, idle order.
            tickCount += basicInterval;
            
            if (tickCount % InnerInterval == 0)
            {
                RaiseInnerTick();
            }
            if (tickCount % Interval == 0)
            {  
                RaiseTick();
            }

            if (tickCount % IdleInterval == 0)
            {
                RaiseIdleTick();
            }
        }

        public override void Start()
        {
            mqTimer.Enable = true;
        }

        public override void Stop()
        {
            mqTimer.Enable = false;
        }
        
        private readonly NetMQTimer mqTimer;
        private readonly uint basicInterval;
        private long tickCount;
    }
}
