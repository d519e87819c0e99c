using System.IO;
using System.Reflection;
using System.Threading;
using MHXboxLib;
using XboxCommander;
using Xunit;

public class UploadThreadTests
{
	/// <summary>
	/// Waits for the worker thread of an upload thread class to end.
	/// </summary>
	static void Join(object upload)
	{
		((Thread)upload.GetType().GetField("thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(upload)).Join();
	}

	[Fact]
	public void FileUploadThreadReportsThenFinishes()
	{
		using (XboxFtp ftp = new XboxFtp())
		{
			string file = Path.Combine(Tree.NewFolder(), "one.bin");
			File.WriteAllBytes(file, Tree.Bytes(70000, 1));
			MHXbox xbox = ftp.Connect();
			long written = 0;
			bool finished = false;
			MHFileUploadThread upload = new MHFileUploadThread();
			upload.OnWritingFile = (name, done, total) => written = done;
			// This is true only if the last progress report reached all 70000 bytes.
			upload.OnFinished = () => finished = written == 70000;

			upload.UploadFile(file, xbox);
			Join(upload);
			// The second upload sets no callbacks, so written must stay 0.
			written = 0;
			MHFileUploadThread later = new MHFileUploadThread();
			later.UploadFile(file, xbox);
			Join(later);

			Assert.True(finished);
			Assert.Equal(0, written);
			Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(ftp.Folder, "one.bin")));
		}
	}

	[Fact]
	public void DirectoryUploadThreadAbortsOrFinishes()
	{
		using (XboxFtp ftp = new XboxFtp())
		{
			string game = Tree.MakeGame(Tree.NewFolder());
			MHXbox xbox = ftp.Connect();
			string result = "";
			MHDirectoryUploadThread aborting = new MHDirectoryUploadThread();
			// Aborting on the first progress report should raise OnAborted instead of OnFinished.
			aborting.OnWritingFile = (name, done, total) => aborting.Abort();
			aborting.OnAborted = () => result += "aborted ";
			aborting.OnFinished = () => result += "finished ";
			MHDirectoryUploadThread upload = new MHDirectoryUploadThread();
			// The total is appended only on the last item, so 8 is the game tree's item count.
			upload.OnStartProcessItem = (item, total) => result += item == total ? total + " " : "";
			upload.OnAborted = () => result += "aborted again";
			upload.OnFinished = () => result += "finished";

			aborting.UploadDirectory(game, xbox);
			Join(aborting);
			upload.UploadDirectory(game, xbox);
			Join(upload);

			Assert.Equal("aborted 8 finished", result);
			Tree.AssertSame(game, Path.Combine(ftp.Folder, "game"));
		}
	}
}
