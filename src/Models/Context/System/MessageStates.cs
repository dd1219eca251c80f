/*
 * States of a system message, in order from Sent through Delivered to Dismissed.
 */
namespace Alessandria.Models.Context.System
{
    public enum MessageStates
    {
        Sent,
        Delivered,
        Dismissed
    }
}
