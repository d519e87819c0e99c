using System;
using System.Collections.Generic;
using MHFtp;

namespace MHXboxLib
{
	/// <summary>
	/// The commands of one kind of Xbox FTP server, carried out through the FTPClient in _client.
	/// MHXbox.Connect picks the kind from the SYST reply.
	/// </summary>
	public abstract class FTPServer
	{
		protected FTPClient _client;

		public WritingFile			OnWritingFile;
		public StartProcessOfItem	OnStartProcessItem;
		public DownloadingFile		OnDownloadingFile;

		public class XboxDirectory
		{
			public string Name;
			public string Path;
			public List<XboxDirectory> SubDirectories = new List<XboxDirectory>();
			public List<XboxFile> Files = new List<XboxFile>();
		}

		public class XboxFile
		{
			public string Name;
			public string Path;
			public long Size;
			public DateTime ModifiedDate;
		}

		public abstract FTPClient Client { get; set; }
		public abstract bool Aborted { get; }

		public abstract bool AllowedToWriteInCurrentDirectory();
		public abstract bool BoostModeSupported();
		public abstract XboxDirectory GetDirectories(string Path);
		public abstract XboxDirectory GetDirectories();
		public abstract void MoveToParentDirectory();
		public abstract string CurrentDirectory();
		public abstract void CreateDirectory(string directory);
		public abstract void RenameDirectory(string oldName, string newName);
		public abstract void UploadFile(string fileName);
		public abstract void UploadFiles(string[] fileNames);
		public abstract void UploadDirectory(string path);
		public abstract void UploadDirectories(string[] directories);
		public abstract void ChangeDir(string path);
		public abstract bool DirectoryExists(string path);
		public abstract void Abort();
		public abstract void DeleteFile(string path);
		public abstract void DeleteDirectory(string path);
		public abstract void DownloadFile(string fileName, string saveTo);
		public abstract void DownloadDirectory(string path, string saveTo);
	}

	/// <summary>
	/// Sorts the files of a listing by name, as MHXisoComparer does.
	/// </summary>
	public class MHXboxFileComparer : IComparer<FTPServer.XboxFile>
	{
		public int Compare(FTPServer.XboxFile x, FTPServer.XboxFile y)
		{
			return string.Compare(x.Name, y.Name);
		}
	}

	/// <summary>
	/// Sorts the folders of a listing by name, as MHXisoComparer does.
	/// </summary>
	public class MHXboxDirectoryComparer : IComparer<FTPServer.XboxDirectory>
	{
		public int Compare(FTPServer.XboxDirectory x, FTPServer.XboxDirectory y)
		{
			return string.Compare(x.Name, y.Name);
		}
	}

	/// <summary>
	/// Nothing in the code tells this server apart from the default one.
	/// </summary>
	public class AvalaunchFTPServer : DefaultFTPServer
	{
	}

	/// <summary>
	/// Nothing in the code tells this server apart from the default one.
	/// </summary>
	public class FileZillaFTPServer : DefaultFTPServer
	{
	}
}
