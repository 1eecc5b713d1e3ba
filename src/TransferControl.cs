/*
 * Shares a pause gate and an abort flag between a controlling thread and a worker that calls
 * WaitIfPaused; cancellation surfaces there as an exception with message CANCELLED.
 */
using System;
using System.Threading;

namespace NorsaTra
{
    internal sealed class TransferControl
    {
        /// <summary>
        /// Set means running; it starts unpaused.
        /// </summary>
        private readonly ManualResetEventSlim _gate = new ManualResetEventSlim(true);
        public volatile bool Abort;

        public bool IsPaused
        {
            get { return !_gate.IsSet; }
        }

        public void Pause() { _gate.Reset(); }

        public void Resume() { _gate.Set(); }

        public void Reset()
        {
            Abort = false;
            _gate.Set();
        }

        /// <summary>
        /// While paused, it rechecks Abort every 250 ms, so a cancel takes effect without resuming.
        /// </summary>
        public void WaitIfPaused()
        {
            while (!_gate.IsSet)
            {
                if (Abort) throw new Exception("CANCELLED");
                _gate.Wait(250);
            }
            if (Abort) throw new Exception("CANCELLED");
        }
    }
}
