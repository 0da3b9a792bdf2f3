using System;
using System.Windows.Forms;

namespace Lormevia.Common
{
    public static class Extensions
    {
        /// <summary>
        /// Major.minor.build, the part the user sees.
        /// </summary>
        public static string ToText(this Version version) => version.Build >= 0 ? version.ToString(3) : version.ToString();

        /// <summary>
        /// Runs the action with the controller's events off, then restores them as they were.
        /// </summary>
        public static void WithoutEvents(this IEventController controller, Action action)
        {
            bool enabled = controller.EventsEnabled;
            controller.EventsEnabled = false;
            try
            {
                action();
            }
            finally
            {
                controller.EventsEnabled = enabled;
            }
        }

        /// <summary>
        /// The control that has the focus inside the form, down through nested containers.
        /// </summary>
        public static Control? ActiveLeafControl(this ContainerControl container)
        {
            Control? active = container.ActiveControl;
            while (active is ContainerControl inner && inner.ActiveControl != null)
                active = inner.ActiveControl;
            return active;
        }
    }
}
