/*
 * Declares a callback that receives one NetError value, which may be None.
 */
namespace Viewer
{
    public delegate void NetErrorCback(NetError err);
}
