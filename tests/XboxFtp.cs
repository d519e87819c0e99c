using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MHXboxLib;

/// <summary>
/// The Xbox FTP stand-in, stubs/xbox_ftp.py, as a child process on a free port over a new
/// folder.
/// </summary>
sealed class XboxFtp : IDisposable
{
	public readonly string Folder = Tree.NewFolder();
	public readonly int Port;
	readonly Process process;

	public XboxFtp(string options = "")
	{
		TcpListener free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		Port = ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/xbox_ftp.py");
		process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
			"\"" + script + "\" \"" + Folder + "\" " + Port + " " + options) { UseShellExecute = false });
		for (int tries = 0; ; tries++)
		{
			try
			{
				new TcpClient("127.0.0.1", Port).Close();
				return;
			}
			catch (SocketException) when (tries < 100)
			{
				Thread.Sleep(100);
			}
		}
	}

	public MHXbox Connect()
	{
		MHXbox xbox = new MHXbox();
		xbox.Connect("127.0.0.1", Port, "xbox", "xbox");
		return xbox;
	}

	/// <summary>
	/// Makes a folder on the Xbox's side and returns its path there.
	/// </summary>
	public string MakeFolder(string name)
	{
		Directory.CreateDirectory(Path.Combine(Folder, name));
		return "/" + name;
	}

	public void Dispose()
	{
		process.Kill();
		process.WaitForExit();
	}
}
