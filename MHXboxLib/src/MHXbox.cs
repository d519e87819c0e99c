/*
 * Wraps one FTP connection to an Xbox and hands most work to an FTPServer subclass picked from the
 * SYST reply when connecting. Connect must run first, since ftp and server stay null until then
 * and every other member uses them. Recursive delete and download walk the remote tree through
 * GetDirectory and share m_currentItem and the two totals, which DeleteDirectory and
 * DownloadDirectory reset, to number their progress events. The upload and download methods add
 * this class's public handlers to the server's events before the call and remove them after it.
 */
using System;
using System.IO;
using MHFtp;

namespace MHXboxLib
{

	public class MHXbox
	{
		private bool boostModeSupported;
        
		/// <summary>
		/// Root path of the running delete or download, as passed to DeleteDirectory or
		/// DownloadDirectory.
		/// </summary>
		private string m_path;
		/// <summary>
		/// Totals filled by CalculateNumberOfItems and passed unchanged in every progress and
		/// delete event.
		/// </summary>
		private int m_totalNrOfDirectories = 0;
		private int m_totalNrOfFiles = 0;
		/// <summary>
		/// Running item number shared by the recursive delete and download, so children continue
		/// their parent's count.
		/// </summary>
		private int m_currentItem = 0;
		private bool m_calculateTotalItems = false;

		/// <summary>
		/// These handlers reach the server only while an upload or download call has them added;
		/// the two delete handlers are raised by this class itself.
		/// </summary>
		public WritingFile			OnWritingFile;
		public StartProcessOfItem	OnStartProcessItem;
		public DeletingFile			OnDeletingFile;
		public DeletingDirectory	OnDeletingDirectory;
		public DownloadingFile		OnDownloadingFile;

		private FTPClient	ftp = null;
		private FTPServer	server = null;
		
		public MHXbox()
		{
		}

		/// <summary>
		/// Logs in, switches to binary transfers and passive mode, then chooses the server handling
		/// from the System reply.
		/// </summary>
		public void Connect(string IP, int Port, string UserName, string Password)
		{
			ftp = new FTPClient ( IP, Port );
			ftp.Login ( UserName, Password );
			ftp.System();
			ftp.TransferType = FTPTransferType.BINARY;
			ftp.ConnectMode = FTPConnectMode.PASV;
			string serverVersion = ftp.System();

			// The name must appear after the first character of the reply. A match at index 0
			// falls through to the default server.
			if ( serverVersion.IndexOf("Avalaunch") > 0)
				server = new AvalaunchFTPServer();
			else if ( serverVersion.IndexOf("FileZilla") > 0)
				server = new FileZillaFTPServer();
            
			else
				server = new DefaultFTPServer();
			ftp.Test();

			// Boost support is queried once here and cached.
			server.Client = ftp;
            
			this.boostModeSupported = server.BoostModeSupported();
		}
        
		public bool BoostModeSupported
		{
			get { return this.boostModeSupported ; }
		}


		/// <summary>
		/// Lists the current remote directory. With DefaultFTPServer, entries carry bare names as
		/// paths and the remote directory does not change.
		/// </summary>
		public FTPServer.XboxDirectory GetDirectory ( )
		{
			return server.GetDirectories();
		}

		/// <summary>
		/// With DefaultFTPServer this also moves the remote current directory into path, and child
		/// paths are full paths built from the Pwd reply.
		/// </summary>
		public FTPServer.XboxDirectory GetDirectory ( string path )
		{
			return server.GetDirectories( path );
		}

		/// <summary>
		/// Goes straight to the FTP client, so no progress handler is attached for this transfer.
		/// </summary>
		public void PutFile ( string localFile, string serverFile )
		{
			ftp.Put ( localFile, serverFile );
		}

		public void ChangeDir ( string Path )
		{
			server.ChangeDir ( Path );
		}

		public bool DirectoryExists ( string Path )
		{
			return server.DirectoryExists ( Path );
		}

		public void RenameDirectory ( string oldName, string newName )
		{
			server.RenameDirectory ( oldName, newName );
		}

		public void CreateDirectory ( string directory )
		{
			server.CreateDirectory ( directory );
		}

		public string CurrentDirectory
		{
			get
			{
				return server.CurrentDirectory();
			}
		}

		public FTPClient FTPConnection
		{
			get
			{
				return this.ftp;
			}
		}

		public void Quit ()
		{
			this.ftp.QuitXbox();
		}

		public bool AllowedToWriteInCurrentDirectory()
		{
			return server.AllowedToWriteInCurrentDirectory();
		}

		/// <summary>
		/// DoDeleteDirectory also calls this once per file, so files and directories share one item
		/// count.
		/// </summary>
		public void DeleteFile(string fileName)
		{
			// Counted before the event so listeners see a 1-based item number.
			m_currentItem++;

			if(this.OnDeletingFile !=null) 
				this.OnDeletingFile(new DeleteEventArgs(fileName, m_totalNrOfDirectories, m_totalNrOfFiles, m_currentItem)); // raise Deleting file Event

			server.DeleteFile(fileName);
		}
		/// <summary>
		/// Counts path itself as a directory. Example: 2 files plus one subfolder holding 3 files
		/// gives 2 directories and 5 files.
		/// </summary>
		protected void CalculateNumberOfItems(string path, ref int nrOfDirectories, ref int nrOfFiles)
		{
			nrOfDirectories = nrOfDirectories + 1;
			FTPServer.XboxDirectory dir = this.GetDirectory(path);
			if (dir.SubDirectories.Count > 0)
			{
				foreach (FTPServer.XboxDirectory directory in dir.SubDirectories)
				{
					this.CalculateNumberOfItems(directory.Path, ref nrOfDirectories, ref nrOfFiles);
				}
				// GetDirectory changed the remote directory into each child, so return to path.
				this.ChangeDir(path);
			}

			nrOfFiles = nrOfFiles + dir.Files.Count;
		}


		/// <summary>
		/// Children are removed first so each directory is empty when it is removed.
		/// </summary>
		public void DoDeleteDirectory(string path)
		{
			// The listing comes first because it is needed to find the children. Example: deleting
			// a folder with files x and y gives the folder item 1, x item 2, y item 3, and the
			// folder's own event then reports 3, since it is raised after its children.
			FTPServer.XboxDirectory dir = this.GetDirectory(path);
            
			m_currentItem++;

			if (dir.SubDirectories.Count > 0)
			{
				foreach (FTPServer.XboxDirectory directory in dir.SubDirectories)
				{
					this.DoDeleteDirectory(directory.Path);
				}
                
				// The child listings moved the remote directory into each child, so return to path
				// before the files are deleted.
				this.ChangeDir(path);
			}

			foreach (FTPServer.XboxFile file in dir.Files)
			{
				this.DeleteFile(file.Path);
			}

			if(this.OnDeletingDirectory !=null) 
				this.OnDeletingDirectory(new DeleteEventArgs(path, m_totalNrOfDirectories, m_totalNrOfFiles, m_currentItem)); // raise deleting directory event

			// With DefaultFTPServer this also changes into the parent of path afterwards.
			server.DeleteDirectory(path);
			
		}

		private void RaiseOnDeleteDirectoryEvent()
		{
			if (m_calculateTotalItems)
			{
				if(this.OnDeletingDirectory !=null) 
					// raise deleting directory event
					this.OnDeletingDirectory(new DeleteEventArgs(m_path, m_totalNrOfDirectories, m_totalNrOfFiles, m_currentItem)); 
			}
			else
			{
				if(this.OnDeletingDirectory !=null) 
					OnDeletingDirectory(new DeleteEventArgs(m_path, m_totalNrOfDirectories, m_totalNrOfFiles, m_currentItem)); // raise deleting directory event
			}
		}

		/// <summary>
		/// Without calculateTotalItems the totals stay 0 in every event.
		/// </summary>
		public void DeleteDirectory(string path, bool calculateTotalItems)
		{
			// Counters are reset so each call starts at item 1.
			m_path = path;
			m_totalNrOfFiles = 0;
			m_totalNrOfDirectories = 0;
			m_currentItem = 0;
			if (calculateTotalItems == true)
			{
				m_calculateTotalItems = calculateTotalItems;
				CalculateNumberOfItems(path, ref m_totalNrOfDirectories, ref m_totalNrOfFiles);
			}
            
			DoDeleteDirectory(path);
		}		


		public void UploadFile(string fileName)
		{
			server.OnWritingFile+=OnWritingFile;
			server.UploadFile(fileName);
			server.OnWritingFile-=OnWritingFile;
		}

		public void UploadFiles(string[] fileNames)
		{
			server.OnWritingFile+=OnWritingFile;
			server.OnStartProcessItem+=OnStartProcessItem;

			server.UploadFiles(fileNames);

			server.OnWritingFile-=OnWritingFile;
			server.OnStartProcessItem-=OnStartProcessItem;
		}
		
		public void UploadDirectory(string path)
		{
			server.OnStartProcessItem+=OnStartProcessItem;
			server.OnWritingFile+=OnWritingFile;

			server.UploadDirectory(path);

			server.OnStartProcessItem-=OnStartProcessItem;
			server.OnWritingFile-=OnWritingFile;
		}

		public void UploadDirectories(string[] directories)
		{
			server.OnStartProcessItem+=OnStartProcessItem;
			server.OnWritingFile+=OnWritingFile;

			server.UploadDirectories(directories);

			server.OnStartProcessItem-=OnStartProcessItem;
			server.OnWritingFile-=OnWritingFile;
		}

		public void DownloadFile(string fileName, string localFileName)
		{
			server.OnStartProcessItem+=OnStartProcessItem;
			server.OnDownloadingFile+=OnDownloadingFile;
			server.DownloadFile(fileName, localFileName);
			server.OnStartProcessItem-=OnStartProcessItem;
			server.OnDownloadingFile-=OnDownloadingFile;
		}
        /// <summary>
        /// The local folder takes the text after the last "/" as its name. Example: "/E/Games/Halo"
        /// saved to "C:\dl" becomes "C:\dl\Halo".
        /// </summary>
        private void DoDownloadDirectory(string path, string saveTo)
		{
			if (!this.DirectoryExists(path))
				throw new Exception("Directory does not exist");

			string dirName = path.Substring(path.LastIndexOf("/") + 1);

			string newPath = saveTo + "\\" + dirName;
			CheckLocalPath(saveTo, newPath);

			// One step per directory and one per file, matching the totals from
			// CalculateNumberOfItems.
			m_currentItem++;
			if(this.OnStartProcessItem!=null)
				OnStartProcessItem(m_currentItem, m_totalNrOfFiles + m_totalNrOfDirectories);

			if (!Directory.Exists(newPath))
			{
				Directory.CreateDirectory(newPath);
			}

			// Files and subfolders are listed with full paths, so they can be fetched and recursed
			// into without changing back after each child.
			FTPServer.XboxDirectory dir = server.GetDirectories(path);

			foreach (FTPServer.XboxDirectory subDirectory in dir.SubDirectories)
			{

				this.DoDownloadDirectory(subDirectory.Path, newPath);
			}

			foreach (FTPServer.XboxFile file in dir.Files)
			{
				m_currentItem++;
				if(this.OnStartProcessItem!=null)
					OnStartProcessItem(m_currentItem, m_totalNrOfFiles + m_totalNrOfDirectories);

				string localFile = newPath + "\\" + file.Name;
				CheckLocalPath(newPath, localFile);
				// DefaultFTPServer attaches its download progress handler around each single file.
				server.DownloadFile(file.Path, localFile);
			}
		}

		/// <summary>
		/// Throws unless localPath resolves to baseDir or below it, ignoring case. The separator
		/// added after fullBase stops "C:\dl2" from passing as being inside "C:\dl".
		/// </summary>
		private static void CheckLocalPath(string baseDir, string localPath)
		{
			char sep = Path.DirectorySeparatorChar;
			string fullBase = Path.GetFullPath(baseDir).TrimEnd(sep, Path.AltDirectorySeparatorChar);
			string fullPath = Path.GetFullPath(localPath).TrimEnd(sep, Path.AltDirectorySeparatorChar);
			if (string.Compare(fullPath, fullBase, StringComparison.OrdinalIgnoreCase) != 0
				&& !fullPath.StartsWith(fullBase + sep, StringComparison.OrdinalIgnoreCase))
				throw new Exception("Invalid item name: " + localPath);
		}

		/// <summary>
		/// Resets the counters so progress starts at 1. Totals stay 0 unless calculateTotalItems is
		/// true.
		/// </summary>
		public void DownloadDirectory(string path, string saveTo, bool calculateTotalItems)
		{
			m_path = path;
			m_totalNrOfFiles = 0;
			m_totalNrOfDirectories = 0;
			m_currentItem = 0;
			
			if (calculateTotalItems == true)
			{
				m_calculateTotalItems = calculateTotalItems;
				CalculateNumberOfItems(path, ref m_totalNrOfDirectories, ref m_totalNrOfFiles);
			}
			this.server.OnDownloadingFile+=OnDownloadingFile;
			DoDownloadDirectory(path, saveTo);
			this.server.OnDownloadingFile-=OnDownloadingFile;
		}

		/// <summary>
		/// Sets the server's abort flag; DefaultFTPServer checks it before each item of its own
		/// directory transfers and clears it when the next one starts.
		/// </summary>
		public void Abort()
		{
			server.Abort();
		}

		public bool Aborted()
		{
			return server.Aborted;
		}
	}
}
