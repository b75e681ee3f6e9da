namespace LastFM.Core
{
	/// <summary>
	/// Return codes
	/// </summary>
	public enum LastFMReturnCodes
	{
		/// <summary>
		/// OK
		/// </summary>
		OK = 0,

		/// <summary>
		/// Network Connection Error
		/// </summary>
		NetworkConnectionError,

		/// <summary>
		/// Network Timeout
		/// </summary>
		NetworkTimeout,

		/// <summary>
		/// Wrong Credentials
		/// </summary>
		WrongCredentials,
	};
}
