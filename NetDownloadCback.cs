/*
 * Declares a progress-style callback taking an object plus done and total counts.
 */
using System;

namespace Viewer
{
    public delegate void NetDownloadCback(
        Object data,
        int workdone,
        int totalwork);
}
