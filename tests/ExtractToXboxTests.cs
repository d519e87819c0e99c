/*
 * Tests XisoExtractClass.ExtractIsoToXBOX against the local FTP server that XboxFtp provides, in
 * two ways. One opens its own connection from host, port, user and password; the other reuses the
 * FTPClient of a connected MHXbox, with and without boost mode. The tests check the order of
 * connection events and that the extracted tree matches. They also check that an unreachable
 * server is reported through ExceptionRaised rather than thrown, and that after Abort the shared
 * connection still answers commands.
 */
using System.IO;
using System.Linq;
using MHXboxLib;
using Xunit;

public class ExtractToXboxTests
{
	[Fact]
	public void ExtractOverItsOwnConnection()
	{
		using (XboxFtp ftp = new XboxFtp())
		{
			string game;
			string image = Tree.MakeImage(out game);
			string events = "";
			XisoExtractClass extract = new XisoExtractClass();
			// The handlers append to one string, so the assertion proves each event fires exactly
			// once and in this order.
			extract.OnConnectingFTP = (ip, port) => events += "connecting " + port;
			extract.OnConnectedFTP = (ip, port) => events += ", connected " + port;

			// The destination folder ends in "/" before the game name, and the files land in
			// games/Halo under the server's folder.
			extract.ExtractIsoToXBOX(image, ftp.MakeFolder("games") + "/", "Halo", "127.0.0.1", ftp.Port, "xbox", "xbox");

			Assert.Equal("connecting " + ftp.Port + ", connected " + ftp.Port, events);
			Tree.AssertSame(game, Path.Combine(ftp.Folder, "games", "Halo"));
		}
	}

	[Fact]
	public void ExtractToAnXboxThatIsGoneRaisesTheException()
	{
		int port;
		using (XboxFtp ftp = new XboxFtp())
			port = ftp.Port;
		string game;
		string image = Tree.MakeImage(out game);
		XisoExtractClass extract = new XisoExtractClass();

		// The call returns normally; the failure shows only in ExceptionRaised.
		extract.ExtractIsoToXBOX(image, "/games/", "Halo", "127.0.0.1", port, "xbox", "xbox");

		Assert.True(extract.ExceptionRaised);
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void ExtractOverTheConnectionOfAnMHXbox(bool boostMode)
	{
		using (XboxFtp ftp = new XboxFtp(boostMode ? "--boost" : ""))
		{
			string game;
			string image = Tree.MakeImage(out game);
			MHXbox xbox = ftp.Connect();
			Assert.Equal(boostMode, xbox.BoostModeSupported);

			new XisoExtractClass().ExtractIsoToXBOX(image, ftp.MakeFolder("games") + "/", "Halo", xbox.FTPConnection, boostMode);

			Tree.AssertSame(game, Path.Combine(ftp.Folder, "games", "Halo"));
			// The empty folder is listed too, so extraction creates folders that hold no files.
			Assert.Equal(new[] { "data", "empty" }, xbox.GetDirectory("/games/Halo").SubDirectories.Select(d => d.Name));
		}
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void AbortStopsTheExtractionAndTheConnectionStaysUsable(bool boostMode)
	{
		using (XboxFtp ftp = new XboxFtp(boostMode ? "--boost" : ""))
		{
			string game;
			string image = Tree.MakeImage(out game);
			MHXbox xbox = ftp.Connect();
			XisoExtractClass extract = new XisoExtractClass();
			extract.OnWritingFile = (name, done, total) =>
			{
				// Only a report with bytes written aborts, so a report of 0 bytes lets extraction
				// go on.
				if (done > 0)
					extract.Abort();
			};

			extract.ExtractIsoToXBOX(image, ftp.MakeFolder("games") + "/", "Halo", xbox.FTPConnection, boostMode);

			Assert.True(extract.Aborted);
			// These commands succeeding show the abort left the shared control connection reading
			// the right replies.
			xbox.ChangeDir("/games");
			Assert.Equal("/games", xbox.CurrentDirectory);
			FTPServer.XboxDirectory halo = xbox.GetDirectory("/games/Halo");
			Assert.Equal("data", halo.SubDirectories[0].Name);
			// Tree.MakeGame puts "data" ahead of default.xbe, so aborting in data's files leaves
			// Halo with that folder but no top-level files.
			Assert.Empty(halo.Files);
		}
	}
}
