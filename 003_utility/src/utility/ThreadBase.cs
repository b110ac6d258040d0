using System;
using System.Threading;

namespace Utility
{
    /// <summary>A worker that runs Run on its own thread; Stop sets stopFlag, wakes the thread and waits for it.</summary>
    public abstract class ThreadBase
    {
        private static readonly TimeSpan StopWaitingTime = TimeSpan.FromSeconds(30);
        protected bool stopFlag = false;
        protected string threadName;
        private Thread thread;

        public ThreadBase() : this("")
        {
        }

        public ThreadBase(string name)
        {
            threadName = name == "" ? GetType().Name : name;
        }

        protected abstract void Run();

        public void Start()
        {
            stopFlag = false;
            thread = new Thread(Run);
            thread.Name = threadName;
            thread.IsBackground = true;
            thread.Start();
        }

        public virtual void Stop()
        {
            stopFlag = true;
            if (thread != null && thread.IsAlive && thread != Thread.CurrentThread)
            {
                thread.Interrupt();
                thread.Join(StopWaitingTime);
            }
        }

        public bool IsThreadRunning()
        {
            return thread != null && thread.IsAlive;
        }
    }
}
