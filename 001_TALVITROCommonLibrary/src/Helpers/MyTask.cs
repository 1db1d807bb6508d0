/*
 * Runs a Func on the thread pool and signals an AutoResetEvent when it ends, whether it returned
 * or threw, since exceptions are swallowed. WaitAll blocks on every task's event for up to a
 * timeout in milliseconds.
 */
using System;

using System.Collections.Generic;
using System.Threading;

namespace TALVITRO.CommonLibrary.Helpers
{
    public class MyTask
    {
        private AutoResetEvent _AutoResetEvent;
        private Func _ExecFunction;

        public AutoResetEvent AutoResetEvent
        {
            get { return _AutoResetEvent; }
        }
        public MyTask() : this(null) { }
        public MyTask(Func pExecFunction)
        {
            this._AutoResetEvent = new AutoResetEvent(false);
            this._ExecFunction = pExecFunction;
        }

        private void Exec(object stateInfo)
        {
            try
            {
                this._ExecFunction();
            }
            catch { }
            // Kept separate so Set still runs after a failed call. It also absorbs the exception
            // Set throws when WaitAll has already closed the event after a timeout.
            try
            {

                this._AutoResetEvent.Set();
            }
            catch { }
        }

        public static MyTask Run(Func pFunction)
        {
            MyTask mt = new MyTask(pFunction);
            ThreadPool.QueueUserWorkItem(mt.Exec);
            return mt;
        }
        public static Boolean WaitAll(MyTask[] pMyTaskArray, Int32 timeout)
        {
            List<AutoResetEvent> _events = new List<AutoResetEvent>();
            foreach (var item in pMyTaskArray)
                _events.Add(item.AutoResetEvent);
            var handleCompra = _events.ToArray();
            // Returns false on timeout. The events are closed either way, so a task cannot be
            // waited on twice.
            var rt = WaitHandle.WaitAll(handleCompra, timeout);
            foreach (var item in pMyTaskArray)
                item.AutoResetEvent.Close();
            return rt;
        }
    }

}
