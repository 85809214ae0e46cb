using System;

namespace Alnovo.App.PCL.Interfaces
{
    /// <summary>
    /// Handles saving files to mobile devices.
    /// </summary>
    public interface ISaveDownloadSomewhere
    {
        /// <summary>
        /// Writes the given file. Meant to be implemented in the pertinent native platforms.
        /// </summary>
        /// <param name="fileName">Filename.</param>
        /// <param name="mimeType">Mime type.</param>
        /// <param name="isBase64String">Is base64 string.</param>
        /// <param name="data">Data.</param>
        void SaveMe(string fileName, string mimeType, bool isBase64String, string data);

        /// <summary>
        /// Add a handler in a Forms paq to respond to this
        /// </summary>
        event EventHandler SaveFailed; 

        /// <summary>
        /// Gets or sets the file item string (as a result of retrieving the data)
        /// </summary>
        /// <value>The file item string.</value>
        string TheFileDataString { get; set; }

        /// <summary>
        /// Sets a flag for whether the file data string is Base64 or not.
        /// </summary>
        /// <value><c>true</c> if the data was Base64; otherwise, <c>false</c>.</value>
        bool TheFileDataIsBase64 { get; set; }
    }
}
