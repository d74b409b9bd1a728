/*
 * Declares a callback taking an about_id string and a success flag.
 */
using System;

namespace Viewer
{
    public delegate void NetAckCback(
        String about_id, bool was_ok);
}
