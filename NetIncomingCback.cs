/*
 * Declares a callback taking two strings, a sender and message text.
 */
namespace Viewer
{
    public delegate void NetIncomingCback(
        string from,
        string msg);
}
