/*
 * Names the six states an action can be in, from not yet started to ended by an exception.
 */
namespace Lormevia.Common
{
    public enum ActionStatus { NotStarted, Running, Finished, Stopped, Cancelled, Exception }
}
