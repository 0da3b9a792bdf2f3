using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Lormevia.Common
{
    /// <summary>
    /// Runs work on the calling thread while a background task shows a progress form only if the
    /// work outlasts the delay.
    /// </summary>
    public class LongAction<TProgressForm, TProgressInfo> where TProgressForm : ProgressForm<TProgressInfo>
    {
        private readonly Func<TProgressForm> _createForm;
        private readonly int _millisecondsDelay;

        private ActionStatus _status;

        public LongAction(Func<TProgressForm> createForm, int millisecondsDelay = 2000)
        {
            _createForm = createForm;
            _millisecondsDelay = millisecondsDelay;
        }

        public ActionStatus Status { get { return _status; } }
        public bool CancellationWasRequested { get; private set; }
        public bool StopWasRequested { get; private set; }

        /// <summary>
        /// The action receives the stop token first, then the cancel token, then the progress sink.
        /// </summary>
        public TResult Run<TResult>(Func<CancellationToken, CancellationToken, IProgress<TProgressInfo>, TResult> action)
        {
            _status = ActionStatus.NotStarted;
            CancellationWasRequested = false;
            StopWasRequested = false;

            var result = default(TResult);

            var monitor = new Monitor(_createForm, _millisecondsDelay);

            try
            {
                try
                {
                    _status = ActionStatus.Running;

                    result = action(monitor.StopToken, monitor.CancelToken, monitor.Progress);

                    _status = ActionStatus.Finished;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation wins over stop when both were requested; an
                    // OperationCanceledException with neither token set is rethrown and recorded
                    // as Exception.
                    if (monitor.CancelToken.IsCancellationRequested)
                        _status = ActionStatus.Cancelled;
                    else if (monitor.StopToken.IsCancellationRequested)
                        _status = ActionStatus.Stopped;
                    else throw;
                }
            }
            catch (Exception)
            {
                _status = ActionStatus.Exception;
                CancellationWasRequested = monitor.CancelToken.IsCancellationRequested;
                StopWasRequested = monitor.StopToken.IsCancellationRequested;

                // Finish runs before rethrowing so the form is closed and the tokens are disposed
                // on the failure path too.
                monitor.Finish(ref _status);

                throw;
            }

            // Flags are read before Finish because Finish disposes the token sources.
            CancellationWasRequested = monitor.CancelToken.IsCancellationRequested;
            StopWasRequested = monitor.StopToken.IsCancellationRequested;

            monitor.Finish(ref _status);

            return result;
        }


        /// <summary>
        /// Owns the token sources, the progress sink and the form thread for one Run call.
        /// </summary>
        private class Monitor
        {
            // CT Sources
            private CancellationTokenSource _cancelCTS;
            private CancellationTokenSource _stopCTS;

            // progress
            private CustomProgress _progress;

            // dialog form
            private TProgressForm _form;

            // manual reset events are used to signal
            private ManualResetEvent _finished;
            private ManualResetEvent _formClosed;

            // monitoring task
            private Task _task;

            public IProgress<TProgressInfo> Progress
            { get { return _progress; } }

            public CancellationToken StopToken
            { get { return _stopCTS.Token; } }
            public CancellationToken CancelToken
            { get { return _cancelCTS.Token; } }

            public Monitor(Func<TProgressForm> createForm, int formDelay)
            {
                _progress = new CustomProgress();

                _cancelCTS = new CancellationTokenSource();
                _stopCTS = new CancellationTokenSource();
                _finished = new ManualResetEvent(false);
                // Starts signalled because no form exists yet, so Finish does not wait when the
                // form was never shown.
                _formClosed = new ManualResetEvent(true);

                // Read on the calling thread, before the task starts, so the form can be centred
                // over the main window.
                var mainWindowRec = WinAPI.GetWindowRectangle(App.Window.Handle);

                _task = Task.Run(() =>
                {
                    // Task is kept alive for large majority of LongAction's lifetime

                    // Wait for delay timeout
                    if (_finished.WaitOne(formDelay))
                        return; // Work was finished before creating progress form

                    _form = createForm();

                    // Set CancellationTokenSources in the form
                    _form.CancelCTS = _cancelCTS;
                    _form.StopCTS = _stopCTS;
                    _progress.ReportAction = _form.ReportProgress;

                    // Set form events

                    _form.Load += delegate
                    {
                        _formClosed.Reset();
                    };

                    _form.FormClosing += new FormClosingEventHandler(delegate (object sender, FormClosingEventArgs args)
                    {
                        // While work is still running, closing the window only requests stop and
                        // cancel; the window stays open until Finish closes it.
                        if (!_finished.WaitOne(0))
                        {
                            _cancelCTS.Cancel();
                            _stopCTS.Cancel();
                            args.Cancel = true;
                        }
                    });
                    _form.FormClosed += new FormClosedEventHandler(delegate (object sender, FormClosedEventArgs args)
                    {
                        // Detaching the report action stops progress updates from being posted to
                        // a disposed form.
                        _progress.ReportAction = null;
                        _formClosed.Set();
                    });

                    // Manually set form's location before form.Load event occures
                    _form.StartPosition = FormStartPosition.Manual;
                    // Centres the form: e.g. a window at left 100, width 800 with a 200-wide form
                    // gives x = 100 + 400 - 100 = 400.
                    _form.Location = new System.Drawing.Point(mainWindowRec.Left + mainWindowRec.Width / 2 - _form.Width / 2, mainWindowRec.Top + mainWindowRec.Height / 2 - _form.Height / 2);

                    // To prevent scenario: main thread is 50ms from finishing its work, monitor thread is delayed by context switching and shows the form
                    var showForm = false;
                    // Shares the lock with Finish so that checking the finished flag and showing
                    // the form form one step; Finish cannot slip in between and leave a form open.
                    lock (_lock)
                    {
                        if (!_finished.WaitOne(0))
                        {
                            _formClosed.Reset();
                            try
                            {
                                _form.Show();
                                WinAPI.SetWindowPosTopMost(_form.Handle);
                                showForm = true;
                            }
                            catch
                            {
                                // Restores the closed signal so Finish does not wait 10 seconds
                                // for a form that never appeared.
                                _formClosed.Set();
                                throw;
                            }
                        }
                    }

                    // Runs the form's message loop on this task thread, keeping the task alive
                    // until the form closes.
                    if (showForm)
                    {
                        // Application.Run is more modern than ShowDialog and automatically handles all exceptions by setting Task's status to Faulted
                        Application.Run(_form);
                    }

                });
                // If the form thread faults, both tokens are cancelled so the work sees the
                // failure and stops.
                _task.ContinueWith(t =>
                {
                    // request stop for any outer LongAction objects
                    _stopCTS.Cancel();

                    // cancel any operations waiting for a result
                    _cancelCTS.Cancel();

                }, TaskContinuationOptions.OnlyOnFaulted);
            }

            private Object _lock = new Object();

            public void Finish(ref ActionStatus status)
            {
                try
                {
                    lock (_lock)
                    {
                        // Set work is finished flag
                        _finished.Set();

                        // Close form if shown
                        if (!_formClosed.WaitOne(0))
                        {
                            // The form belongs to the monitor thread, so it is closed through
                            // BeginInvoke; the finished flag is already set, so FormClosing lets
                            // it close.
                            _form.BeginInvoke(new MethodInvoker(() => { _form.Close(); }));
                        }
                    }

                    // Wait for form to be closed or until timeout
                    if (!_formClosed.WaitOne(10000))
                    {
                        throw new UnexpectedException("Could not close progress monitor form");
                    }

                    // Task.Wait rethrows a faulted form thread's exception as an
                    // AggregateException, which is handled below.
                    if (!_task.Wait(10000))
                    {
                        throw new UnexpectedException("Could not terminate monitor task");
                    }
                }
                catch (Exception e)
                {
                    // A failure during Finish replaces a normal outcome; when Run is already
                    // rethrowing, it is swallowed so the first exception keeps priority.
                    if (status != ActionStatus.Exception)
                    {
                        status = ActionStatus.Exception;
                        if (e is AggregateException)
                            throw ErrorHandler.PrepareForRethrow(((AggregateException)e).Flatten().InnerException); // to preserve stack track if possible
                        else
                            throw;
                    }
                }
                finally
                {
                    _cancelCTS.Dispose();
                    _stopCTS.Dispose();
                    if (_form != null)
                        _form.Dispose();
                }
            }
        }

        private class CustomProgress : IProgress<TProgressInfo>
        {
            private Object _lock = new Object();

            // Display value will be set as soon as delegate will be assigned
            private Action<TProgressInfo> _action;
            public Action<TProgressInfo> ReportAction
            {
                set
                {
                    // Setting the first action replays the cached last value so the form shows
                    // current progress right away.
                    bool display = (_action == null);
                    lock (_lock)
                    {
                        _action = value;
                    }
                    if (display)
                        Report(_lastValue);
                }
            }

            // Cached last progress report
            private TProgressInfo _lastValue;

			// Progress reports may not be necessarily preserved.
			// Use this only for display purposes.
			public void Report(TProgressInfo value)
            {
                lock (_lock)
                {
                    if (_action != null && value != null)
                    {
                        // Only actions whose target is a form or control are invoked, marshalled
                        // to its thread when needed.
                        var target = _action.Target as ISynchronizeInvoke;
                        if (target != null)
                        {
                            if (target.InvokeRequired)
                                target.BeginInvoke(_action, new object[] { value });
                            else
                                _action(value);
                        }
                    }
                }
                // Null reports are cached too, but never shown.
                _lastValue = value;
            }

            public CustomProgress()
            {
            }
        }

    }

    /// <summary>
    /// Runs work with the progress form its info creates: the work gets the stop and cancel tokens,
    /// the info and a way to report it. Stopped or cancelled work returns the result's default.
    /// </summary>
    public static class LongAction<TInfo> where TInfo : IProgressFormFactory<TInfo>
    {
        public static TResult Run<TResult>(TInfo info, Func<ActionProgress<TInfo>, TResult> action) =>
            Run(info, 2000, action);

        public static TResult Run<TResult>(TInfo info, int millisecondsDelay, Func<ActionProgress<TInfo>, TResult> action) =>
            new LongAction<ProgressForm<TInfo>, TInfo>(info.CreateForm, millisecondsDelay)
                .Run((stop, cancel, progress) => action(new ActionProgress<TInfo>(stop, cancel, info, progress)));
    }

    /// <summary>
    /// What a LongAction's work holds: its tokens, its progress info and the sink that shows it.
    /// </summary>
    public class ActionProgress<TInfo>
    {
        private readonly IProgress<TInfo> _progress;

        public ActionProgress(CancellationToken stop, CancellationToken cancel, TInfo info, IProgress<TInfo> progress)
        {
            Stop = stop;
            Cancel = cancel;
            Info = info;
            _progress = progress;
        }

        public CancellationToken Stop { get; }
        public CancellationToken Cancel { get; }
        public TInfo Info { get; }

        /// <summary>
        /// Shows the info as it is now.
        /// </summary>
        public void Report() => _progress.Report(Info);
    }
}
