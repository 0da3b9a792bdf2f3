using System;
using System.Windows.Forms;

namespace Lormevia.Common
{
    /// <summary>
    /// A failure whose message is written for the user and shown as it is.
    /// </summary>
    public class MessageException : Exception
    {
        public MessageException(string message) : base(message)
        {
        }

        public MessageException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// The window the message box belongs to; Excel's when null.
        /// </summary>
        public IWin32Window? Owner { get; set; }

        /// <summary>
        /// The message box's caption; the add-in's name when null.
        /// </summary>
        public string? Header { get; set; }

        /// <summary>
        /// Shown and logged as information rather than as a warning.
        /// </summary>
        public bool InfoOnly { get; set; }
    }

    /// <summary>
    /// The user's message for cells that cannot be read or changed because the sheet is protected.
    /// </summary>
    public class MessageSheetProtected : MessageException
    {
        public MessageSheetProtected(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Something that should not happen; reported as an internal error.
    /// </summary>
    public class UnexpectedException : Exception
    {
        public UnexpectedException(string message) : base(message)
        {
        }
    }
}
