namespace Alnovo.App.PCL.Interfaces
{
    /// <summary>
    /// Optional method called when MainPage.OnAppearing is called, to kick off some processing.
    /// </summary>
    public interface IMainPageOnAppearing
    {
        /// <summary>
        /// OnAppearing fires on every appearance, so this may run more than once.
        /// </summary>
        void DoProcessing();
    }
}
