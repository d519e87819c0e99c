/*
 * Builds a disc image from a folder, prints its counts and game title, extracts it again beside
 * the image, and prints the icon sizes of the folder's first file. Given a host, port, user and
 * password, it also uploads the folder to an Xbox and lists it there. The upload reports its end
 * through callbacks, so Main blocks on an event that both the finished and aborted callbacks set,
 * and lists only after that.
 */
using System;
using System.IO;
using System.Threading;
using MHXboxLib;
using TalteVel;
using XboxCommander;

namespace Example
{
	/// <summary>
	/// Uses the three parts as a program built on them would:
	/// Example folder outputFolder [host port user password]
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			// Extraction changes the current folder, so the paths are made whole first.
			string folder = Path.GetFullPath(args[0]);
			string output = Path.GetFullPath(args[1]);
			string name = new DirectoryInfo(folder).Name;
			// For folder C:\games\Halo and output D:\out, name is "Halo" and the image is
			// D:\out\Halo.iso.
			string image = Path.Combine(output, name + ".iso");

			Directory.CreateDirectory(output);
			new XisoCreateClass().CreateXiso(image, folder);

			XisoInfoClass info = new XisoInfoClass();
			info.xisofilename = image;
			info.xbe = true;
			info.getfileiniso();
			Console.WriteLine("{0}: {1} files, {2} folders, {3} bytes of files", image, info.Nbfiles, info.Nbdir, info.totfilesize);
			// GameName may be null or padded with NUL characters; ?? keeps TrimEnd from running on
			// null.
			Console.WriteLine("Game: {0}, region {1}", (info.GameName ?? "").TrimEnd('\0'), info.GameRegion);

			new XisoExtractClass().ExtractIsoToHDD(image, output, name);
			Console.WriteLine("Extracted to {0}", Path.Combine(output, name));

			// The folder must hold at least one file at some depth, or taking element [0] throws.
			string file = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)[0];
			Console.WriteLine("Icons of {0}: large {1}, small {2}", file, FileIconGetter.GetLargeIcon(file).Size, FileIconGetter.GetSmallIcon(file).Size);

			// The four connection arguments sit at indexes 2 to 5, so fewer than six arguments
			// skips the Xbox part.
			if (args.Length < 6)
				return;

			MHXbox xbox = new MHXbox();
			xbox.Connect(args[2], int.Parse(args[3]), args[4], args[5]);

			ManualResetEvent ended = new ManualResetEvent(false);
			MHDirectoryUploadThread upload = new MHDirectoryUploadThread();
			upload.OnStartProcessItem = (item, total) => Console.WriteLine("Item {0} of {1}", item, total);
			upload.OnWritingFile = (fileName, position, total) => Console.WriteLine("  {0}: {1} of {2} bytes", fileName, position, total);
			// Both endings set the same event, so WaitOne returns whether the upload completes or
			// is aborted.
			upload.OnFinished = () => ended.Set();
			upload.OnAborted = () => ended.Set();
			upload.UploadDirectory(folder, xbox);
			ended.WaitOne();

			FTPServer.XboxDirectory listing = xbox.GetDirectory(name);
			// As the browse test shows, GetDirectory also moves the current directory to the
			// listed folder, so this prints that folder.
			Console.WriteLine("{0} on the Xbox:", xbox.CurrentDirectory);
			foreach (FTPServer.XboxDirectory directory in listing.SubDirectories)
				Console.WriteLine("  {0}/", directory.Path);
			foreach (FTPServer.XboxFile remoteFile in listing.Files)
				Console.WriteLine("  {0} {1} bytes", remoteFile.Name, remoteFile.Size);
			xbox.Quit();
		}
	}
}
