namespace Alnovo.App.PCL.ViewModels
{
    /// <summary>
    /// Hardware security level.
    /// </summary>
	public enum HardwareSecurityLevel
	{
		/// <summary>
		/// Explicit values keep the numbers stable if the members are reordered.
		/// </summary>
		None = 0,
		Fingerprint = 1,
		FaceId = 2,
	}
}
