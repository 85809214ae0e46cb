namespace Alnovo.App.PCL.FileSharing
{
    /// <summary>
    /// Shared file loader. Loads the url/data provided into the web view after a login...
    /// </summary>
    public interface ISharedFileLoader
    {
        /// <summary>
        /// Gets or sets the shared file.
        /// </summary>
        /// <value>The shared file.</value>
        SharedFile SharedFile { get; set; }

        /// <summary>
        /// Resets what the loader holds, alongside the settable SharedFile.
        /// </summary>
        void Clear();
    }
}
