/*
 * Declares a callback taking another user's id and their signed-in state.
 */
using System;

namespace Viewer
{
    public delegate void NetSignCback(
        String other_id,
        bool signed_in);
}
