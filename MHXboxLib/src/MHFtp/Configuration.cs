/*
 * Holds the host address, port, user name and password for reaching one Xbox over FTP; the
 * constructor stores them as given, unchecked, and the four getters return them unchanged.
 */
namespace MHFtp
{
	/// <summary>
	/// The FTP settings of one Xbox.
	/// </summary>
	public class Configuration
	{
		private string ip;
		private int port;
		private string user;
		private string password;

		public Configuration(string ip, int port, string user, string password)
		{
			this.ip = ip;
			this.port = port;
			this.user = user;
			this.password = password;
		}

		public string getIp()
		{
			return ip;
		}

		public int getPort()
		{
			return port;
		}

		public string getUser()
		{
			return user;
		}

		public string getPassword()
		{
			return password;
		}
	}
}
