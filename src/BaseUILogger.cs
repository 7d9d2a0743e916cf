/*
 * Collects log messages and progress values from any thread and pushes them to a derived UI in
 * batches. Without retain, LogMessage and LogProgress flush at once through Update. With retain,
 * TryUpdate flushes only if UPDATE_TIME seconds have passed since the last flush; otherwise it
 * marks the state dirty and arms a DispatcherTimer whose OnPoll flushes later. Each flush sends a
 * message snapshot and the progress values to UpdateMessages and UpdateProgress through
 * Utils.InvokeUI.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using WebAppTester;

namespace WebAppTester.UI
{
    public record struct LogMessage(string Text, LogLevel Level, DateTime Date);

    public abstract class BaseUIRetainLogger : IProgressLogger
    {
        double _progressCurrent;
        double _progressTotal;
        string _progressMessage;
        List<LogMessage> _messages;
        DispatcherTimer _pollTimer;
        DateTime _lastUpdate;
        bool _isDirty;
        bool _isActive;

        /// <summary>
        /// Read only once, when the constructor sets the timer interval, so changing it afterwards
        /// doesn't change how often OnPoll runs.
        /// </summary>
        protected double POLL_TIME = 0.5;

        /// <summary>
        /// Throttle window in seconds for TryUpdate: with 0.1, a retained call made 0.05 s after
        /// the last flush is left to the timer, while one made 0.2 s after flushes immediately.
        /// </summary>
        protected double UPDATE_TIME = 0.1;

        public BaseUIRetainLogger()
        {
            _isActive = true;
            _messages = new List<LogMessage>();
            _pollTimer = new DispatcherTimer();
            _pollTimer.Interval = TimeSpan.FromSeconds(POLL_TIME);
            _pollTimer.Tick += OnPoll;
            _pollTimer.Start();
        }

        void OnPoll(object sender, EventArgs e)
        {
            if (_isDirty)
                Update();
        }

        /// <summary>
        /// Takes a snapshot and clears the buffer before handing off, so messages logged during the
        /// UI call go into the next batch. Workers log from their own threads, so the buffer is
        /// locked.
        /// </summary>
        protected void Update()
        {
            LogMessage[] curMessages;
            lock (_messages)
            {
                curMessages = _messages.ToArray();
                _messages.Clear();
            }
            // Progress values are copied to locals so the queued UI call shows this moment's state
            // even if LogProgress changes the fields before it runs.
            var currentMessage = _progressMessage;
            var current = _progressCurrent;
            var total = _progressTotal;
            var now = DateTime.Now;
            _lastUpdate = now;
            _isDirty = false;
            // Everything pending is in this batch, so the poll timer stays off until TryUpdate
            // defers again.
            _pollTimer.IsEnabled = false;
            Utils.InvokeUI(() =>
            {
                if (curMessages.Length != 0)
                    UpdateMessages(curMessages);

                UpdateProgress(current, total, currentMessage);
            });
        }

        protected abstract void UpdateMessages(IList<LogMessage> messages);

        protected abstract void UpdateProgress(double current, double total, string message);

        public virtual void BeginTask(string? message = null)
        {
            LogProgress(1.0, 0, null, retain: false);
            if (message != null)
                LogMessage(message, retain: false);
        }

        public virtual void EndTask()
        {
            LogProgress(0, 0, null, retain: false);
            LogMessage("Done", retain: false);
        }

        public virtual void LogMessage(string text, LogLevel level = LogLevel.Information, bool retain = false)
        {
            // Blank or whitespace-only text is dropped before anything else, so it never reaches
            // the buffer.
            if (string.IsNullOrWhiteSpace(text))
                return;

            if (!IsActive)
                return;

            lock (_messages)
                _messages.Add(new LogMessage(text, level, DateTime.Now));
            if (retain)
                TryUpdate();
            else
                Update();
        }

        public virtual void LogProgress(double current, double total, string? message = null, bool retain = false)
        {
            if (!IsActive)
                return;

            _progressTotal = total;
            _progressCurrent = current;
            _progressMessage = message;
            if (retain)
                TryUpdate();
            else
                Update();
        }

        protected void TryUpdate()
        {
            var now = DateTime.Now;
            var elapsed = (now - _lastUpdate).TotalSeconds;

            if (elapsed > UPDATE_TIME)
                Update();
            else
            {
                _isDirty = true;
                _pollTimer.IsEnabled = true;
            }
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive == value)
                    return;

                _isActive = value;
                // Deactivating also stops the poll timer, and LogMessage and LogProgress return
                // early meanwhile; reactivating restarts the timer, so any state left dirty is
                // flushed on the next tick.
                _pollTimer.IsEnabled = value;
            }
        }
    }
}
