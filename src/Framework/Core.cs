namespace APIUpdater.Framework.Core
{
    /// <summary>
    /// What the steps have done to a file.
    /// </summary>
    [System.Flags]
    public enum APIUpdaterState
    {
        None = 0,
        UpdatesMade = 1
    }
}
