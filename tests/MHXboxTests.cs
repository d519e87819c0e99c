/*
 * Drives MHXbox end to end against a local FTP server from XboxFtp, whose SYST text and boost
 * support are set by argument strings. The tests cover the server choice, a failed login,
 * browsing, creating, renaming and deleting folders, uploading files and trees, aborting,
 * downloading, and refusing a download name that leaves the target folder. Each test checks both
 * what MHXbox reports, through events, listings and Aborted, and what the server's folder on disk
 * holds, through ftp.Folder and Tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MHXboxLib;
using Xunit;

public class MHXboxTests
{
	[Theory]
	[InlineData("UNIX emulated by Avalaunch", typeof(AvalaunchFTPServer), "")]
	[InlineData("Xbox FileZilla", typeof(FileZillaFTPServer), "--boost")]
	[InlineData("UNIX Type: L8", typeof(DefaultFTPServer), "")]
	public void ConnectPicksTheServerFromSyst(string syst, Type server, string boost)
	{
		// The SYST text is quoted because it holds spaces; the boost case adds "--boost".
		using (XboxFtp ftp = new XboxFtp("--syst \"" + syst + "\" " + boost))
		{
			MHXbox xbox = ftp.Connect();

			// The private field "server" is read by reflection, so renaming that field breaks this
			// check; unknown text such as "UNIX Type: L8" gives DefaultFTPServer.
			Assert.Equal(server, typeof(MHXbox).GetField("server", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(xbox).GetType());
			Assert.Equal(boost != "", xbox.BoostModeSupported);
			xbox.Quit();
			// After Quit the control connection is closed, so asking for the current directory
			// must throw.
			Assert.ThrowsAny<Exception>(() => xbox.CurrentDirectory);
		}
	}

	[Fact]
	public void ConnectWithAWrongPasswordThrows()
	{
		using (XboxFtp ftp = new XboxFtp())
		{
			Exception refused = Assert.ThrowsAny<Exception>(() => new MHXbox().Connect("127.0.0.1", ftp.Port, "xbox", "wrong"));

			// FTPClient throws with the server's reply as the message, so a refused password
			// starts with the FTP code 530.
			Assert.StartsWith("530", refused.Message);
		}
	}

	[Fact]
	public void BrowseListsFoldersAndFilesSortedByName()
	{
		using (XboxFtp ftp = new XboxFtp())
		{
			string games = ftp.MakeFolder("games");
			Directory.CreateDirectory(Path.Combine(ftp.Folder, "games", "z"));
			Directory.CreateDirectory(Path.Combine(ftp.Folder, "games", "m"));
			string old = Path.Combine(ftp.Folder, "games", "old.bin");
			string recent = Path.Combine(ftp.Folder, "games", "b.bin");
			File.WriteAllBytes(old, new byte[10]);
			File.WriteAllBytes(recent, new byte[3000]);
			File.SetLastWriteTimeUtc(old, new DateTime(2020, 3, 5, 11, 12, 0));
			DateTime now = DateTime.UtcNow.AddHours(-1);
			// A Unix-style LIST shows hour and minute only for recent files, so the recent time is
			// cut to whole minutes while the 2020 file comes back as its date at midnight.
			File.SetLastWriteTimeUtc(recent, new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0));
			MHXbox xbox = ftp.Connect();

			FTPServer.XboxDirectory listing = xbox.GetDirectory(games);

			// Listing by an absolute path gives absolute child paths, while GetDirectory() with no
			// argument gives bare names; both come sorted by name although z was made before m.
			Assert.Equal(new[] { "/games/m", "/games/z" }, listing.SubDirectories.Select(d => d.Path));
			Assert.Equal(new[] { "b.bin", "old.bin" }, listing.Files.Select(f => f.Name));
			Assert.Equal(new[] { 3000L, 10L }, listing.Files.Select(f => f.Size));
			Assert.Equal(File.GetLastWriteTimeUtc(recent), listing.Files[0].ModifiedDate);
			Assert.Equal(new DateTime(2020, 3, 5), listing.Files[1].ModifiedDate);
			Assert.Equal("/games", xbox.CurrentDirectory);
			Assert.Equal(new[] { "m", "z" }, xbox.GetDirectory().SubDirectories.Select(d => d.Path));
			Assert.True(xbox.DirectoryExists("/games/m"));
			Assert.False(xbox.DirectoryExists("/games/none"));
			Assert.True(xbox.AllowedToWriteInCurrentDirectory());

			xbox.ChangeDir("/games/m");
			// A separate DefaultFTPServer bound to the same FTPClient moves the directory that
			// MHXbox then reports, so the current directory lives on the connection.
			DefaultFTPServer server = new DefaultFTPServer();
			server.Client = xbox.FTPConnection;
			server.MoveToParentDirectory();
			Assert.Equal("/games", xbox.CurrentDirectory);
		}
	}

	[Fact]
	public void CreateAndRenameDirectory()
	{
		using (XboxFtp ftp = new XboxFtp())
		{
			MHXbox xbox = ftp.Connect();

			xbox.CreateDirectory("new");
			xbox.RenameDirectory("new", "renamed");

			Assert.Equal(new[] { "/renamed" }, Tree.Entries(ftp.Folder));
		}
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void DeleteDirectoryRaisesItsEvents(bool calculateTotalItems)
	{
		using (XboxFtp ftp = new XboxFtp())
		{
			string del = ftp.MakeFolder("del");
			Directory.CreateDirectory(Path.Combine(ftp.Folder, "del", "sub", "deep"));
			foreach (string file in new[] { "a.bin", "sub/b.bin", "sub/deep/c.bin", "keep.bin" })
				File.WriteAllBytes(Path.Combine(ftp.Folder, "del", file), new byte[5]);
			MHXbox xbox = ftp.Connect();
			// After keep.bin goes, the tree holds 3 files and 3 folders, which makes the 6
			// expected as TotalItems.
			xbox.DeleteFile("/del/keep.bin");
			List<DeleteEventArgs> files = new List<DeleteEventArgs>(), directories = new List<DeleteEventArgs>();
			xbox.OnDeletingFile = files.Add;
			xbox.OnDeletingDirectory = directories.Add;

			xbox.DeleteDirectory(del, calculateTotalItems);

			Assert.Empty(Tree.Entries(ftp.Folder));
			// Folders are deleted deepest first, after their contents.
			Assert.Equal(new[] { "/del/sub/deep", "/del/sub", "/del" }, directories.Select(e => e.Name));
			// Both groups report CurrentItem 4 to 6, and TotalItems is 6 only when counting was
			// asked for, otherwise 0.
			Assert.Equal(new[] { 4, 5, 6 }, files.Select(e => e.CurrentItem));
			Assert.Equal(new[] { 4, 5, 6 }, directories.Select(e => e.CurrentItem));
			int total = calculateTotalItems ? 6 : 0;
			Assert.All(files.Concat(directories), e => Assert.Equal(total, e.TotalItems));
		}
	}

	[Fact]
	public void PutAndUploadFiles()
	{
		using (XboxFtp ftp = new XboxFtp())
		{
			string local = Tree.NewFolder();
			string[] files = { Path.Combine(local, "one.bin"), Path.Combine(local, "two.bin") };
			File.WriteAllBytes(files[0], Tree.Bytes(100000, 1));
			File.WriteAllBytes(files[1], Tree.Bytes(10, 2));
			MHXbox xbox = ftp.Connect();
			List<long> written = new List<long>();
			List<string> items = new List<string>();
			xbox.OnWritingFile = (name, done, total) => written.Add(done);
			xbox.OnStartProcessItem = (item, total) => items.Add(item + "/" + total);

			xbox.PutFile(files[1], "/put.bin");
			xbox.ChangeDir(ftp.MakeFolder("files"));
			xbox.UploadFile(files[0]);
			Assert.Equal(100000, written.Last());
			xbox.UploadFiles(files);

			// Only UploadFiles raised item events, so PutFile and UploadFile report bytes but no
			// items.
			Assert.Equal(new[] { "1/2", "2/2" }, items);
			// two.bin is the last file sent and is 10 bytes, so the final report carries its whole
			// size.
			Assert.Equal(10, written.Last());
			Assert.Equal(File.ReadAllBytes(files[1]), File.ReadAllBytes(Path.Combine(ftp.Folder, "put.bin")));
			Tree.AssertSame(local, Path.Combine(ftp.Folder, "files"));
		}
	}

	[Fact]
	public void UploadDirectoriesSendsEachTree()
	{
		using (XboxFtp ftp = new XboxFtp())
		{
			string game = Tree.MakeGame(Tree.NewFolder());
			string patch = Tree.MakeGame(Tree.NewFolder(), "patch");
			MHXbox xbox = ftp.Connect();
			xbox.ChangeDir(ftp.MakeFolder("one"));
			List<int> items = new List<int>();
			xbox.OnStartProcessItem = (item, total) => items.Add(total);

			xbox.UploadDirectory(game);
			int once = items.Count;
			xbox.ChangeDir(ftp.MakeFolder("two"));
			xbox.UploadDirectories(new[] { game, patch });

			Tree.AssertSame(game, Path.Combine(ftp.Folder, "one", "game"));
			Tree.AssertSame(game, Path.Combine(ftp.Folder, "two", "game"));
			Tree.AssertSame(patch, Path.Combine(ftp.Folder, "two", "patch"));
			// Each tree has 4 files and 3 subfolders plus its own folder, 8 items, and the total
			// stays 8 for each tree in UploadDirectories.
			Assert.Equal(3 * once, items.Count);
			Assert.All(items, total => Assert.Equal(8, total));
		}
	}

	[Fact]
	public void AbortStopsAnUploadAndTheNextOneRunsInFull()
	{
		using (XboxFtp ftp = new XboxFtp())
		{
			string game = Tree.MakeGame(Tree.NewFolder());
			MHXbox xbox = ftp.Connect();
			// Aborting on the first write report lets exactly one file reach the server.
			xbox.OnWritingFile = (name, done, total) => xbox.Abort();

			xbox.UploadDirectory(game);

			Assert.True(xbox.Aborted());
			Assert.Single(Directory.GetFiles(Path.Combine(ftp.Folder, "game"), "*", SearchOption.AllDirectories));
			xbox.OnWritingFile = null;
			// With the handler cleared, the next upload resets Aborted to false and sends the
			// whole tree.
			xbox.UploadDirectory(game);
			Assert.False(xbox.Aborted());
			Tree.AssertSame(game, Path.Combine(ftp.Folder, "game"));
		}
	}

	[Fact]
	public void DownloadGivesTheTreeBack()
	{
		using (XboxFtp ftp = new XboxFtp())
		{
			string game = Tree.MakeGame(ftp.Folder);
			string local = Tree.NewFolder();
			MHXbox xbox = ftp.Connect();
			List<string> items = new List<string>();
			long downloads = 0;
			xbox.OnDownloadingFile = (name, done, total) => downloads++;
			xbox.OnStartProcessItem = (item, total) => items.Add(item + "/" + total);

			xbox.DownloadFile("/game/default.xbe", Path.Combine(local, "first.xbe"));
			long once = downloads;
			xbox.DownloadFile("/game/default.xbe", Path.Combine(local, "second.xbe"));
			// Each download of the same file raises the same number of reports.
			Assert.Equal(2 * once, downloads);
			xbox.DownloadDirectory("/game", local, true);

			Tree.AssertSame(game, Path.Combine(local, "game"));
			// The directory download reports items 1/8 through 8/8, the same 8 items counted for
			// an upload.
			Assert.Equal(Enumerable.Range(1, 8).Select(item => item + "/8"), items);
			Assert.True(downloads > 2 * once);
			long before = downloads;
			xbox.DownloadFile("/game/default.xbe", Path.Combine(local, "third.xbe"));
			// After the directory download, one file again raises exactly `once` reports, so the
			// count per download has not grown.
			Assert.Equal(before + once, downloads);
		}
	}

	[Fact]
	public void DownloadRefusesANameOutsideSaveTo()
	{
		using (XboxFtp ftp = new XboxFtp())
		{
			string evil = Path.Combine(Tree.NewFolder(), "evil.bin");
			File.WriteAllBytes(evil, new byte[1]);
			string saveTo = Tree.NewFolder();
			MHXbox xbox = ftp.Connect();
			// The remote name carries "..\", so saving it under saveTo\dl would resolve to
			// saveTo\evil.bin.
			xbox.PutFile(evil, ftp.MakeFolder("dl") + "/..\\evil.bin");

			Exception refused = Assert.ThrowsAny<Exception>(() => xbox.DownloadDirectory("/dl", saveTo, false));

			Assert.StartsWith("Invalid item name", refused.Message);
			// Refusing the name must happen before any bytes are written outside saveTo.
			Assert.False(File.Exists(Path.Combine(saveTo, "evil.bin")));
		}
	}
}
