/*
 * Hosts a dedicated above-normal-priority thread that runs a NetMQ poller owning a 50 ms timer,
 * and marshals work onto that thread. The MajorTimer built here derives 50, 150 and 200 ms ticks
 * from that timer, which stays disabled until MajorTimer.Start enables it. PostMajor queues a
 * callback without waiting, while SendMajor waits for it to finish. Dispose disables and removes
 * the timer before disposing the poller.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using NetMQ;
using Bravevia.Phoenix.Framework;

namespace NcStudioSvc
{
    public class SvcApplication : IApplication, IDisposable
    {
        public const int INTERVAL = 50;
        
        public SvcApplication()
        {
            timer = new NetMQTimer(INTERVAL){Enable = false};
            poller = new NetMQPoller {timer};
            
            MajorTimer = new MajorTimer(timer, INTERVAL, INTERVAL, INTERVAL*3, INTERVAL*4);
            
            // A Thread is a foreground thread by default, so this one keeps the process alive
            // while the poller runs.
            new Thread(() => { poller.Run(); })
            {
                Name = "NcCoreThread",
                Priority = ThreadPriority.AboveNormal
            }.Start();
        }

        public AbstractMajorTimer MajorTimer { get; }

        public void PostMajor(SendOrPostCallback d, object state)
        {
            Execute(() => d(state));
        }

        /// <summary>
        /// Blocks until the callback has run on the poller thread, and throws what it threw; when
        /// already on that thread, Execute runs it inline, so this cannot deadlock on itself.
        /// </summary>
        public void SendMajor(SendOrPostCallback d, object state)
        {
            using (var execute = new AutoResetEvent(false))
            {
                Exception error = null;
                Execute(() =>
                {
                    try
                    {
                        d(state);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    
                    execute.Set();
                });
            
                execute.WaitOne();
                if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        public void Execute(Action action)
        {
            // CanExecuteTaskInline is true only on the poller's own thread; anywhere else, the
            // action is queued as a task scheduled on the poller.
            if (poller.CanExecuteTaskInline)
                action();
            else
                new Task(action).Start(poller);
        }

        private readonly NetMQPoller poller;
        private readonly NetMQTimer timer;

        public void Dispose()
        {
            timer.Enable = false;
            poller.Remove(timer);
            poller.Dispose();
        }
    }
}
