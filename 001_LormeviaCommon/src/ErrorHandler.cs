using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using log4net;

namespace Lormevia.Common
{
    public static class ErrorHandler
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // RPC_E_DISCONNECTED, RPC_E_SERVER_DIED_DNE and "Object required": the COM object is gone.
        private static readonly int[] _objectDisposedHResults = { unchecked((int)0x80010108), unchecked((int)0x80010012), unchecked((int)0x800A01A8) };

        public static bool IsObjectDisposedHResult(int hResult) => Array.IndexOf(_objectDisposedHResults, hResult) >= 0;

        /// <summary>
        /// Logs the exception and tells the user: a MessageException's text as it is, anything else as
        /// an unexpected error.
        /// </summary>
        public static void Handle(Exception ex)
        {
            if (ex is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
                ex = aggregate.InnerException;
            if (ex is OperationCanceledException)
            {
                log.Info("Operation cancelled", ex);
                return;
            }
            if (ex is MessageException me)
            {
                if (me.InfoOnly)
                    log.Info(ex.Message, ex);
                else
                    log.Warn(ex.Message, ex);
                MessageBox.Show(me.Owner ?? App.Window, ex.Message, me.Header ?? App.Name, MessageBoxButtons.OK, me.InfoOnly ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                return;
            }
            log.Error("Unexpected error", ex);
            MessageBox.Show(App.Window, JoinErrorMessages("Unexpected error.", ex.Message), App.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Runs what the user started (a button, a command) and reports its failure instead of
        /// letting it reach the host.
        /// </summary>
        public static void EntryPoint(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Handle(ex);
            }
        }

        /// <summary>
        /// EntryPoint with the controllers' events off while the action runs, so what the action
        /// changes does not call back into it; each controller gets its own state back.
        /// </summary>
        public static void EntryPointWithoutEvents(Action action, params IEventController[] controllers)
        {
            var states = Array.ConvertAll(controllers, c => c.EventsEnabled);
            try
            {
                foreach (var controller in controllers)
                    controller.EventsEnabled = false;
                EntryPoint(action);
            }
            finally
            {
                for (int i = 0; i < controllers.Length; i++)
                    controllers[i].EventsEnabled = states[i];
            }
        }

        /// <summary>
        /// Rethrows the exception with its original stack trace; the caller's throw is never reached.
        /// </summary>
        public static Exception PrepareForRethrow(Exception ex)
        {
            ExceptionDispatchInfo.Capture(ex).Throw();
            return ex;
        }

        public static string JoinErrorMessages(string message, string detail)
        {
            if (string.IsNullOrWhiteSpace(detail))
                return message;
            if (string.IsNullOrWhiteSpace(message))
                return detail;
            message = message.TrimEnd();
            return message + (message.EndsWith(".") || message.EndsWith(":") ? " " : ". ") + detail.Trim();
        }
    }
}
