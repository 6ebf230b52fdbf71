namespace lable_redo_v4
{
    /// <summary>
    /// Answer of K_OpenProject: NoAnswer when the window is closed without a choice.
    /// </summary>
    public enum OpenTypeResult
    {
        NoAnswer = 0,
        NewDB,
        CreateSLD
    }
}
