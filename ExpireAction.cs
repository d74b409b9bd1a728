namespace Viewer
{
    /// <summary>
    /// Method used to update the Expire column of the Cache
    /// </summary>
    public delegate void ExpireAction(ExpireEntry e);
}
