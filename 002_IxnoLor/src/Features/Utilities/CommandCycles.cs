using System.Collections.Generic;
using System.Linq;
using Lormevia.Common;

namespace IxnoLor.Features.Utilities
{
    /// <summary>
    /// The commands that share one shortcut: each press runs the next one, in list order, and the
    /// first again after the last.
    /// </summary>
    internal class CommandCycle
    {
        private int _next;

        public CommandCycle(object tag)
        {
            Tag = tag;
        }

        /// <summary>
        /// What the cycle is for: the shortcut's keys.
        /// </summary>
        public object Tag { get; }

        public List<Command> Commands { get; } = new List<Command>();

        /// <summary>
        /// The command to run now; the following press gets the one after it.
        /// </summary>
        public Command Next()
        {
            if (Commands.Count == 0)
                throw new UnexpectedException("Empty command cycle.");
            if (_next >= Commands.Count)
                _next = 0;
            return Commands[_next++];
        }

        /// <summary>
        /// The next press runs the first command again.
        /// </summary>
        public void Reset() => _next = 0;
    }

    /// <summary>
    /// The command cycles of the utilities, one per shared shortcut.
    /// </summary>
    internal class CommandCycles
    {
        public List<CommandCycle> Items { get; } = new List<CommandCycle>();

        public CommandCycle GetOrCreateCycle(object tag)
        {
            var cycle = Items.FirstOrDefault(c => Equals(c.Tag, tag));
            if (cycle == null)
            {
                cycle = new CommandCycle(tag);
                Items.Add(cycle);
            }
            return cycle;
        }

        /// <summary>
        /// Every cycle starts again at its first command.
        /// </summary>
        public void Reset()
        {
            foreach (var cycle in Items)
                cycle.Reset();
        }
    }
}
