namespace Viewer
{
    public enum NetError
    {
        None = 0,                  // success
        UnableToConnect,           // connect failed
        CannotGetServerAddr,       // resolve failed
        AuthFailed,                // bad username/password
        /// <summary>
        /// Reconnecting and SendError are not final, so wait for the next event before reporting.
        /// </summary>
        Reconnecting,              // transient state; will be followed by another event
        SendError,                 // transient state; will be followed by another event
    }
}
