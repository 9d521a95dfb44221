namespace WindowsPriderix.Services.Contracts
{
    /// <summary>
    /// What closing the main window does; in the order of the Configuration window's list.
    /// </summary>
    public enum CloseBehavior
    {
        MinimizeToTray,
        Exit
    }

    /// <summary>
    /// The obsolete setting that CloseBehavior replaced.
    /// </summary>
    public enum MinimizeBehavior
    {
        MinimizeToTray,
        MinimizeToTaskbar
    }
}
