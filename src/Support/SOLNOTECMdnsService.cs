namespace SOLNOTEC.Support
{
	/// <summary>
	/// One service instance found by SOLNOTECMdns.Browse.
	/// </summary>
	public class SOLNOTECMdnsService
	{
		/// <summary>
		/// The SRV target host name, lowercase, without trailing dot (e.g. "gw2-abc.local").
		/// </summary>
		public string Host;

		/// <summary>
		/// The host's IPv4 address, empty when no A record came.
		/// </summary>
		public string Address;

		public int Port;
	}
}
