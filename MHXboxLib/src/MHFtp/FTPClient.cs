using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MHXboxLib;

namespace MHFtp
{
	public enum FTPTransferType
	{
		BINARY
	}

	/// <summary>
	/// PASV: the client connects to the port that the server opens. ACTIVE: the client listens
	/// and sends PORT.
	/// </summary>
	public enum FTPConnectMode
	{
		PASV,
		ACTIVE
	}

	/// <summary>
	/// Talks to the FTP server of an Xbox over one control connection. A command that gets a
	/// failure reply throws with that reply; Site does not.
	/// </summary>
	public class FTPClient
	{
		public WritingFile		OnWritingFile;
		public DownloadingFile	OnDownloadingFile;

		private string			remoteHost;
		private int				portNumber;
		private TcpClient		control;
		private StreamReader	reader;
		private FTPTransferType	transferType = FTPTransferType.BINARY;
		private FTPConnectMode	connectMode = FTPConnectMode.PASV;
		private Stream			data = null;
		private bool			boostRunning = false;
		private string			boostReply = null;

		/// <summary>
		/// Connects and reads the greeting.
		/// </summary>
		public FTPClient(string remoteHost, int portNumber)
		{
			this.remoteHost = remoteHost;
			this.portNumber = portNumber;
			control = new TcpClient(remoteHost, portNumber);
			reader = new StreamReader(control.GetStream(), Encoding.UTF8);
			Check(ReadReply(), '2');
		}

		public string RemoteHost
		{
			get { return remoteHost; }
		}

		public int PortNumber
		{
			get { return portNumber; }
		}

		public FTPTransferType TransferType
		{
			get { return transferType; }
			set
			{
				Command("TYPE I");
				transferType = value;
			}
		}

		/// <summary>
		/// Holds for the transfers that follow.
		/// </summary>
		public FTPConnectMode ConnectMode
		{
			get { return connectMode; }
			set { connectMode = value; }
		}

		public void Login(string user, string password)
		{
			string reply = SendCommand("USER " + user);
			if (reply[0] == '3')
				reply = SendCommand("PASS " + password);
			Check(reply, '2');
		}

		/// <summary>
		/// Returns the text of the SYST reply, without its code.
		/// </summary>
		public string System()
		{
			return Command("SYST").Substring(4);
		}

		public void Test()
		{
			Command("NOOP");
		}

		public void QuitXbox()
		{
			SendCommand("QUIT");
			control.Close();
		}

		public void Chdir(string directory)
		{
			Command("CWD " + directory);
		}

		/// <summary>
		/// The path between the quotes of the 257 reply.
		/// </summary>
		public string Pwd()
		{
			string path = Command("PWD");
			path = path.Substring(path.IndexOf('"') + 1);
			return path.Substring(0, path.LastIndexOf('"')).Replace("\"\"", "\"");
		}

		public void Mkdir(string directory)
		{
			Command("MKD " + directory);
		}

		public void Rmdir(string directory)
		{
			Command("RMD " + directory);
		}

		public void Delete(string fileName)
		{
			Command("DELE " + fileName);
		}

		public void Rename(string oldName, string newName)
		{
			Command("RNFR " + oldName, '3');
			Command("RNTO " + newName);
		}

		/// <summary>
		/// Sends SITE and returns whether the server took the command.
		/// </summary>
		public bool Site(string command)
		{
			return SendCommand("SITE " + command)[0] == '2';
		}

		public string[] Dir()
		{
			return Dir("");
		}

		/// <summary>
		/// The non-empty lines of a LIST, in the server's long form.
		/// </summary>
		public string[] Dir(string path)
		{
			StreamReader listing = new StreamReader(OpenData(path.Length > 0 ? "LIST " + path : "LIST"), Encoding.UTF8);
			List<string> lines = new List<string>();
			string line;
			while ((line = listing.ReadLine()) != null)
			{
				if (line.Length > 0)
					lines.Add(line);
			}
			listing.Close();
			Check(GetLastReply(), '2');
			return lines.ToArray();
		}

		public void Put(string localFile, string remoteFile)
		{
			FileStream file = new FileStream(localFile, FileMode.Open, FileAccess.Read);
			Copy(file, OpenData("STOR " + remoteFile), remoteFile, file.Length, true);
			Check(GetLastReply(), '2');
		}

		public void Get(string localFile, string remoteFile)
		{
			long total = Convert.ToInt64(Command("SIZE " + remoteFile).Substring(4));
			Copy(OpenData("RETR " + remoteFile), new FileStream(localFile, FileMode.Create), remoteFile, total, false);
			Check(GetLastReply(), '2');
		}

		/// <summary>
		/// Starts a store whose bytes the caller writes into GetDataStream(). After closing that
		/// stream, the caller reads the reply that ends the store with GetLastReply().
		/// </summary>
		public void InitPut(string remoteFile, bool append)
		{
			OpenData((append ? "APPE " : "STOR ") + remoteFile);
		}

		public Stream GetDataStream()
		{
			return data;
		}

		/// <summary>
		/// Reads the reply that ends the running transfer: a store begun by InitPut whose stream
		/// is closed, a boost upload, or an abort.
		/// </summary>
		public string GetLastReply()
		{
			data = null;
			boostRunning = false;
			string reply = boostReply != null ? boostReply : ReadReply();
			boostReply = null;
			return reply;
		}

		/// <summary>
		/// Closes a running store, reads the reply that ends it, and sends ABOR. The GetLastReply()
		/// that follows reads the reply to the ABOR.
		/// </summary>
		public void Abort()
		{
			if (data != null)
			{
				data.Close();
				GetLastReply();
			}
			SendLine("ABOR");
		}

		/// <summary>
		/// Boost mode, after SITE BOOST START UPLOAD with the number of entries: sends each entry
		/// ("D,folder" or "F,name,size") as a line and returns the port that the server opened for
		/// the bytes of all the files, back to back. The server's 226 once the last file is in is
		/// the boost upload's last reply.
		/// </summary>
		public int FileList(ArrayList list)
		{
			foreach (string entry in list)
				SendLine(entry);
			int port = ReplyPort(Check(ReadReply(), '2'));
			boostRunning = true;
			return port;
		}

		private Stream OpenData(string command)
		{
			if (connectMode == FTPConnectMode.PASV)
			{
				TcpClient socket = new TcpClient(remoteHost, ReplyPort(Command("PASV")));
				Command(command, '1');
				data = socket.GetStream();
			}
			else
			{
				IPAddress local = ((IPEndPoint)control.Client.LocalEndPoint).Address;
				TcpListener listener = new TcpListener(local, 0);
				listener.Start();
				int port = ((IPEndPoint)listener.LocalEndpoint).Port;
				Command("PORT " + local.ToString().Replace('.', ',') + "," + (port >> 8) + "," + (port & 255));
				Command(command, '1');
				data = new NetworkStream(listener.AcceptSocket(), true);
				listener.Stop();
			}
			return data;
		}

		/// <summary>
		/// The port of a reply such as "227 Entering Passive Mode (127,0,0,1,4,1)": 4 * 256 + 1.
		/// </summary>
		private static int ReplyPort(string reply)
		{
			string[] numbers = reply.Substring(reply.IndexOf('(') + 1).Split(',', ')');
			return Convert.ToInt32(numbers[4]) * 256 + Convert.ToInt32(numbers[5]);
		}

		private void Copy(Stream from, Stream to, string fileName, long total, bool upload)
		{
			byte[] buffer = new byte[65536];
			long done = 0;
			int read;
			while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
			{
				to.Write(buffer, 0, read);
				done += read;
				if (upload && OnWritingFile != null)
					OnWritingFile(fileName, done, total);
				if (!upload && OnDownloadingFile != null)
					OnDownloadingFile(fileName, done, total);
			}
			from.Close();
			to.Close();
		}

		private string Command(string command, char expected = '2')
		{
			return Check(SendCommand(command), expected);
		}

		private static string Check(string reply, char expected)
		{
			if (reply[0] != expected)
				throw new Exception(reply);
			return reply;
		}

		private string SendCommand(string command)
		{
			SendLine(command);
			return ReadReply();
		}

		private void SendLine(string line)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(line + "\r\n");
			control.GetStream().Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Returns the last line of the next reply. A 226 that arrives while a boost upload runs
		/// ends that upload and is kept for GetLastReply().
		/// </summary>
		private string ReadReply()
		{
			string line = ReadLine();
			if (line.Length > 3 && line[3] == '-')
			{
				string end = line.Substring(0, 3) + " ";
				while (!line.StartsWith(end))
					line = ReadLine();
			}
			if (boostRunning && line.StartsWith("226"))
			{
				boostRunning = false;
				boostReply = line;
				return ReadReply();
			}
			return line;
		}

		private string ReadLine()
		{
			string line = reader.ReadLine();
			if (line == null)
				throw new Exception("The server closed the connection.");
			return line;
		}
	}
}
