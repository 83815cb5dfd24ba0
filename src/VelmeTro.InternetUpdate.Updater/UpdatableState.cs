namespace VelmeTro.InternetUpdate.Updater
{
    /// <summary>
    /// The order matters: UIUpdatable shifts Have and New by Except while a row is in an Except
    /// state, and the list shows the states below PreOld.
    /// </summary>
    public enum UpdatableState
    {
        None,
        Have,
        New,
        PreOld,
        Older,
        Except,
        ExceptHave = Except + Have,
        ExceptNew = Except + New
    }
}
