/*
 * Counts time by adding Time.deltaTime on each TimerUpdated event. The constructor subscribes to
 * the bridge's TimerUpdated and TimerStopped events, and only Destroy removes those handlers.
 * StartTimer resets the count; StopTimer pauses it and is also called when the bridge raises
 * TimerStopped. At most one firing happens per frame: with interval 0.1 and a 0.35 frame, it fires
 * once and carries 0.25 into the next frame.
 */
using System;
using RennoVex.Internal;
using UnityEngine;

namespace RennoVex.Utils
{
    /// <summary>
    /// A timer that counts frame time on the Unity main thread (SytavanBridgeBehaviour.TimerUpdated) and
    /// raises TimerElapsed there when its interval is reached, again and again when it repeats.
    /// </summary>
    internal class MonoBehaviourTimer
    {
        public delegate void TimerElapsedDelegate();

        private TimerElapsedDelegate _timerElapsedInvoker;
        private readonly float _intervalSeconds;
        private readonly bool _repeat;
        private float _elapsedSeconds;
        private bool _running;

        public event TimerElapsedDelegate TimerElapsed
        {
            add { _timerElapsedInvoker += value; }
            remove { _timerElapsedInvoker -= value; }
        }

        private MonoBehaviourTimer(TimeSpan interval, bool repeat)
        {
            _intervalSeconds = (float)interval.TotalSeconds;
            _repeat = repeat;
            // Subscriptions start at construction, so a timer created but never started still
            // receives updates and simply ignores them while stopped.
            SytavanBridgeBehaviour.Instance.TimerUpdated += HandleTimerUpdated;
            SytavanBridgeBehaviour.Instance.TimerStopped += StopTimer;
        }

        public static MonoBehaviourTimer Create(TimeSpan interval, bool repeat)
        {
            return new MonoBehaviourTimer(interval, repeat);
        }

        public void StartTimer()
        {
            // Restarting discards any partial count, so the full interval runs again.
            _elapsedSeconds = 0.0f;
            _running = true;
        }

        public void StopTimer()
        {
            _running = false;
        }

        public void Destroy()
        {
            StopTimer();
            SytavanBridgeBehaviour.Instance.TimerUpdated -= HandleTimerUpdated;
            SytavanBridgeBehaviour.Instance.TimerStopped -= StopTimer;
        }

        private void HandleTimerUpdated()
        {
            if (!_running)
            {
                return;
            }

            _elapsedSeconds += Time.deltaTime;
            if (_elapsedSeconds < _intervalSeconds)
            {
                return;
            }

            // Subtracting instead of zeroing carries the overshoot: with interval 1.0, a total of
            // 1.3 leaves 0.3 toward the next firing.
            _elapsedSeconds -= _intervalSeconds;
            // A one-shot timer is stopped before its handlers run, so a handler may call
            // StartTimer to arm it again.
            _running = _repeat;
            if (_timerElapsedInvoker != null)
            {
                _timerElapsedInvoker();
            }
        }
    }
}
