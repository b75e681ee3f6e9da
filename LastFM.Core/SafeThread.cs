/*
 * Wraps a Thread with a state field so it can be started once, aborted while running and joined.
 * ThreadMethod sets Terminated however the delegate ends. The Obsolete attribute with its error
 * flag turns any use of the type into a compile error.
 */
using System;
using System.Threading;

namespace LastFM.Core
{
    [Obsolete("Don't use it anymore!", true)]
    public class SafeThread 
    {
        public enum ThreadState
        {
            NotRunning = 0,
            Running,
            Aborting,
            Terminated
        }

        public delegate void SafeThreadMethod();

        private ThreadState state;
        private Thread thread;
        private SafeThreadMethod threadMethod;
        private string threadName;

        private object lockObject = new object();

        public SafeThread(SafeThreadMethod threadMethod, string threadName)
        {
            this.threadMethod = threadMethod;
            this.threadName = threadName;
            this.thread = new Thread(new ThreadStart(this.ThreadMethod));
            this.state = ThreadState.NotRunning;
        }

        public ThreadState State
        {
            get
            {
                lock (lockObject)
                {
                    return state;
                }
            }
            private set
            {
                lock (lockObject)
                {
                    state = value;
                }
            }
        }

        public bool Start()
        {
            lock (lockObject)
            {
                // Only a NotRunning instance starts, so a wrapper cannot be restarted once it has
                // run.
                if (this.state != ThreadState.NotRunning)
                {
                    return false;
                }
                this.thread.Start();
                this.state = ThreadState.Running;
                return true;
            }
        }

        public bool Abort()
        {
            lock (lockObject)
            {
                if (this.state != ThreadState.Running)
                {
                    return false;
                }
                // The state stays Aborting until the finally block in ThreadMethod sets Terminated
                // on the dying thread.
                this.state = ThreadState.Aborting;
                this.thread.Abort(); // terminate the thread
                return true;
            }
        }

        public void Join()
        {
            // Returns at once unless the state is Running, so it does not wait for a thread that
            // is Aborting.
            if (this.State != ThreadState.Running)
            {
                return;
            }
            this.thread.Join();
        }

        private void ThreadMethod()
        {
            try
            {
                this.threadMethod();
            }
            finally
            {
                // The finally runs on a normal return, an exception or an abort, so Terminated is
                // always reached once the thread has run.
                this.State = ThreadState.Terminated;
            }
        }
    }
}
