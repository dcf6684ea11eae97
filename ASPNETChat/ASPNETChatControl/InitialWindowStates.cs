/*
 * Lists two initial window states, Maximized as 0 and Minimized as 1.
 */
namespace ASPNETChatControl
{
    public enum InitialWindowStates
    {
        Maximized = 0,
        Minimized = 1
    }
}
