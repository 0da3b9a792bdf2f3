#region

using System;
using System.Globalization;
using Lormevia.Common;

#endregion

namespace IxnoLor
{
    /// <summary>
    /// An internal command used to decouple UI interactions from handling logic
    /// </summary>
    internal readonly struct Command : IEquatable<Command>
    {
        private readonly RibbonId _id;
        private readonly int? _index;
        private const string ControlIdIndexSeparator = "_";

        /// <summary>
        /// <see cref="RibbonId"/>
        /// </summary>
        public RibbonId Id => _id;

        /// <summary>
        /// Optional command index. Used for commands that execute an action with multiple
        /// options like favorites
        /// </summary>
        public int? Index => _index;

        public Command(RibbonId ribbonId, int? index = null)
        {
            _id = ribbonId;
            _index = index;
        }

        public Command(string controlId)
        {
            if (string.IsNullOrEmpty(controlId))
            {
                throw new UnexpectedException("Control id cannot be empty");
            }

            string[] parts = StringUtils.Split(controlId, new[] { ControlIdIndexSeparator });
            if (!Enum.TryParse(parts[0], out RibbonId commandId))
            {
                throw new UnexpectedException(string.Format("Unknown control id '{0}'", controlId));
            }

            _id = commandId;
            // The index stays null unless a suffix follows.
            _index = null;

            if (parts.Length > 1)
            {
                // Uses the same invariant culture as ToString. A leading sign is accepted, so an
                // index of -1 round-trips as "_-1".
                if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
                {
                    throw new UnexpectedException(string.Format("Invalid control id suffix {0}", parts[1]));
                }
                _index = index;
            }
        }

        /// <summary>
        /// Encodes the command into a string for use as a control id
        /// </summary>
        public override string ToString()
        {
            // Produces the form the string constructor parses, so an id with index 3 gives
            // "<id>_3", which reads back as an equal command. Invariant culture keeps the digits
            // the same on every locale.
            return Id + (Index.HasValue ? ControlIdIndexSeparator + Index.Value.ToString(CultureInfo.InvariantCulture) : "");
        }

        /// <summary>
        /// Defines equatibility contract
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Command)
            {
                Command command = (Command)obj;
                return Equals(command);
            }

            return false;
        }

        /// <summary>
        /// Defines equatibility contract
        /// </summary>
        public bool Equals(Command other)
        {
            // A missing index equals only another missing index, so a command without an index
            // differs from the same id with index 0.
            return Id == other.Id && Index == other.Index;
        }

        /// <summary>
        /// Override hash code calculation to ensure similar commands
        /// are treated as identical
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 746213195;
            hashCode = (hashCode * -1521134295) + Id.GetHashCode();
            // A null index hashes to 0. The multiplications wrap in the default unchecked context
            // instead of throwing.
            hashCode = (hashCode * -1521134295) + Index.GetHashCode();
            return hashCode;
        }

        public static bool operator ==(Command command1, Command command2)
        {
            return command1.Equals(command2);
        }

        public static bool operator !=(Command command1, Command command2)
        {
            return !(command1 == command2);
        }
    }
}
