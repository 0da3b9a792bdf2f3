namespace IxnoLor
{
    /// <summary>
    /// The shortcuts registered together: the ribbon's commands, and the utilities'.
    /// </summary>
    public enum ShortcutGroup
    {
        Main,
        Utility,
    }
}
