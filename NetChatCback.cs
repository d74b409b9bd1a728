/*
 * Declares a callback taking a caller_id string and a starting flag.
 */
using System;

namespace Viewer
{
    public delegate void NetChatCback(
        String caller_id, bool starting);
}
