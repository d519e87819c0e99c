/*
 * Wraps an FTP client so the application can browse, upload, download and delete directory trees
 * on a remote Xbox. Listings are fetched as Unix-style text lines, and ConvertDirectoryLine or
 * ConvertFileLine turns each line into a directory or file record with a full remote path.
 * Recursive uploads and downloads share three fields: the abort flag, the item total and the
 * running counter that is passed to OnStartProcessItem. Many operations change the remote working
 * directory and later restore it, so they rely on each other leaving it where they found it.
 */
using System;
using System.IO;
using MHFtp;

namespace MHXboxLib
{
	public class DefaultFTPServer : FTPServer
	{
		/// <summary>
		/// Checked before each child item of a recursive transfer and reset to false when a new
		/// directory transfer starts.
		/// </summary>
		private bool _aborted = false;
		private int _uploadingTotalOfItems = 0;
		/// <summary>
		/// Counter is 1-based because it is reported before the item it names is processed.
		/// </summary>
		private int _uploadedItems = 1;

		public override bool AllowedToWriteInCurrentDirectory()
		{
			// this asumes everybody has FULL Rights to write into path. So
			// we can't check them here
			return true;
		}

		public override bool BoostModeSupported()
		{
			// Returns true only when the server accepts the site command.
			if (this.Client.Site("BOOST SUPPORTED")==true)
				return true;
			return false;
		}

		private bool LineIsDirectory(string line)
		{
			if (line[0] == 'd')
				return true;
			return false;
		}

		/// <summary>
		/// Finds the name by counting runs of spaces: the name starts at the first character after
		/// the eighth run. For "drwxr-xr-x 1 u g 0 Jan 01 12:00 Games" that gives "Games". Spaces
		/// inside the name do not move the start, because it is set only while the count is exactly
		/// 8. Returns null for any line not starting with 'd'.
		/// </summary>
		private FTPServer.XboxDirectory ConvertDirectoryLine(string line)
		{
			if (line[0] == 'd')
			{
				FTPServer.XboxDirectory item = new FTPServer.XboxDirectory();

				int blocks = 0;
			
				int nameStart = 0;
                
				bool foundSpace = false;
				for (int i = 0; i < line.Length; i++)
				{
					if (line[i] == ' ')
					{
						if (foundSpace == false)
						{
							blocks++;
							foundSpace = true;
						}
                        
					}
					else
					{
						if (foundSpace == true)
						{
							if (blocks == 8)
								nameStart = i;

							foundSpace = false;
						}
					}
				}
				item.Name = line.Substring ( nameStart );
				return item;
			}
			return null;
		}

        
		/// <summary>
		/// Any unrecognised abbreviation maps to 1, January.
		/// </summary>
		private int GetMonth(string month)
		{
            switch(month)    
			{
				case "Jan" : return 1;
				case "Feb" : return 2;
				case "Mar" : return 3;
				case "Apr" : return 4;
				case "May" : return 5;
				case "Jun" : return 6;
				case "Jul" : return 7;
				case "Aug" : return 8;
				case "Sep" : return 9;
				case "Oct" : return 10;
				case "Nov" : return 11;
				case "Dec" : return 12;
                default : return 1;
			}
		}

        
		/// Converts the line of the Dir command to a file
		private FTPServer.XboxFile ConvertFileLine(string line)
		{
            
			// Token starts and ends are found by counting space runs. The size is token 4, the
			// month and day together are tokens 5 to 6, and the time or year is token 7. For
			// "-rw-r--r-- 1 u g 1024 Mar 05 14:30 default.xbe" the result is Size 1024 and a date
			// of March 5 at 14:30 in the current year.
			if (line[0] == '-')
			{
				FTPServer.XboxFile item = new FTPServer.XboxFile();

				int blocks = 0;
				int firstBlock = 0;
				int secondBlock = 0;
				int thirdBlock = 0;
				int fourthBlock = 0;
				int fifthBlock = 0;
				int sixthBlock = 0;

				int nameStart = 0;
                
				bool foundSpace = false;
				for (int i = 0; i < line.Length; i++)
				{
					if (line[i] == ' ')
					{
						if (foundSpace == false)
						{
							blocks++;
							foundSpace = true;

							// secondBlock is the first space after the size token begins, which
							// ends the size.
							if (firstBlock > 0 && secondBlock == 0)
								secondBlock = i;

							// The space that opens run 7 ends the day, so monthText spans "Mar 05"
							// including its inner space.
							if (thirdBlock > 0 && fourthBlock == 0 && blocks == 7)
								fourthBlock = i;

							if (fifthBlock > 0 && sixthBlock == 0 && blocks == 8)
								sixthBlock = i;
						}
                        
                        
					}
					else
					{
						if (foundSpace == true)
						{
							if (blocks == 4)
								firstBlock = i;
							if (blocks == 5)
								thirdBlock = i;
							if (blocks == 7)
								fifthBlock = i;
							if (blocks == 8)
								nameStart = i;

							foundSpace = false;
						}
					}
				}
				item.Name = line.Substring ( nameStart );

				string size = line.Substring(firstBlock, secondBlock - firstBlock);
				item.Size = Convert.ToInt64( size );

				string monthText = line.Substring(thirdBlock, fourthBlock - thirdBlock);
				string timeText = line.Substring(fifthBlock, sixthBlock - fifthBlock);

				string month = monthText.Substring(0,3);
				// Day is read from fixed offsets 4 and 5 of monthText.
				string day = monthText.Substring(4,2);
				string hour = "0";
				string min = "0";
				string year;

				// A colon means a recent "hh:mm" entry with no year, so the current year is
				// assumed. Otherwise token 7 is a year and the time stays 00:00.
				if (timeText.IndexOf(":")>0)
				{
					hour = timeText.Substring(0, 2);
					min = timeText.Substring(3, 2);
					year = System.DateTime.Now.Year.ToString();
				}
				else
				{
					year = timeText;
				}

				
				DateTime modifiedDate = new DateTime(Convert.ToInt32(year), GetMonth(month), Convert.ToInt32(day), Convert.ToInt32(hour), Convert.ToInt32(min), 0);

				item.ModifiedDate = modifiedDate;

				return item;
			}
			return null;
		}

		#region DefaultFTPServer_Members
        
		public override FTPServer.XboxDirectory GetDirectories ( string Path )
		{
			// Changes the remote working directory first. Pwd then gives the absolute form of
			// Path, which is used to build each child's path, and the directory stays changed
			// afterwards.
			this._client.Chdir( Path );

            
			string currentDirectory = CurrentDirectory();
            
			FTPServer.XboxDirectory directory = new FTPServer.XboxDirectory ();

			_client.Site("FREEROOTSPACEDISABLE");		

			string[] directories = _client.Dir(currentDirectory);
			foreach ( string line in directories )
			{
				FTPServer.XboxDirectory item = this.ConvertDirectoryLine( line );

                
				if ( item != null )
				{
					// Joins with "/" unless one is already present: "/E" + "Games" gives
					// "/E/Games", and "/" + "E" gives "/E".
					if(!currentDirectory.EndsWith( "/" ))
					{
						item.Path = currentDirectory + "/" + item.Name;
					}
					else
					{
						item.Path = currentDirectory + item.Name;
					}

					directory.SubDirectories.Add ( item );
				}
				else
				{
					FTPServer.XboxFile convertedItem = ConvertFileLine ( line );
					if ( convertedItem != null )
					{
						if(!currentDirectory.EndsWith( "/" ))
						{
							convertedItem.Path = currentDirectory + "/" + convertedItem.Name;
						}
						else
						{
							convertedItem.Path = currentDirectory + convertedItem.Name;
						}
    
						directory.Files.Add ( convertedItem );
					}
				}
			}

			directory.Files.Sort( new MHXboxFileComparer() );
			directory.SubDirectories.Sort( new MHXboxDirectoryComparer() );
	
			return directory;
		}

		/// <summary>
		/// Lists the current remote directory without changing it. Paths are left as bare names,
		/// relative to that directory.
		/// </summary>
		public override FTPServer.XboxDirectory GetDirectories ( )
		{
			
			FTPServer.XboxDirectory directory = new FTPServer.XboxDirectory ();

			_client.Site("FREEROOTSPACEDISABLE");		

			string[] directories = _client.Dir();
			foreach ( string line in directories )
			{
				FTPServer.XboxDirectory item = this.ConvertDirectoryLine( line );
                
				if ( item != null )
				{
                    
					item.Path = item.Name;

					directory.SubDirectories.Add ( item );
				}
				// Both conversions are tried on each line, but at most one succeeds because they
				// require different first characters. Lines starting with anything else are
				// skipped.
				FTPServer.XboxFile file = ConvertFileLine ( line );
				if ( file != null )
				{
					FTPServer.XboxFile convertedItem = file;
 
					convertedItem.Path = convertedItem.Name;
				
					directory.Files.Add ( convertedItem );
				}
			}

			directory.Files.Sort( new MHXboxFileComparer() );
			directory.SubDirectories.Sort( new MHXboxDirectoryComparer() );
	
			return directory;
		}


		public override void MoveToParentDirectory()
		{
			_client.Chdir("..");
		}

		public override string CurrentDirectory()
		{
			return _client.Pwd();
		}

		public override FTPClient Client
		{
			set
			{
				_client = value;
			}
			get
			{
				return _client;
			}
		}
        
		public override void CreateDirectory(string directory)
		{
			_client.Mkdir ( directory );
		}


		public override void RenameDirectory(string oldName, string newName)
		{
			_client.Rename ( oldName, newName );
		}

		public override void UploadFile(string fileName)
		{
			FileInfo info = new FileInfo(fileName);
			if(!info.Exists)
				throw new Exception("File does not exist.");
			
			// The relay handler is attached only while this upload runs and is removed in finally,
			// even if Put throws. Removing a new delegate works because delegates with the same
			// target and method are equal.
			_client.OnWritingFile+=new WritingFile(Client_OnWritingFile);
			try
			{
				// The remote file gets the bare local file name and goes into the current remote
				// directory.
				_client.Put ( fileName, info.Name );
			}
			finally
			{
				_client.OnWritingFile-=new WritingFile(Client_OnWritingFile);
			}
		}


		private void Client_OnWritingFile(string fileName, long position, long total)
		{
			if ( this.OnWritingFile!=null )
				OnWritingFile( fileName, position, total );
		}

		private void Client_OnDownloadingFile(string fileName, long position, long total)
		{
			if ( this.OnDownloadingFile!=null )
				OnDownloadingFile( fileName, position, total );
		}

		/// <summary>
		/// Reports a 1-based position before each upload; three files give (1,3), (2,3), (3,3).
		/// </summary>
		public override void UploadFiles(string[] fileNames)
		{
			int index = 1;
			foreach ( string fileName in fileNames)
			{
				if ( OnStartProcessItem != null )
					OnStartProcessItem ( index, fileNames.Length );

				UploadFile ( fileName );
				index++;
			}
		}

		/// <summary>
		/// Counts the directory itself, every file and, recursively, every subdirectory. One file
		/// plus a subfolder holding one file gives 1 + (1 + 1) + 1 = 4.
		/// </summary>
		private int CountItemsInDirectory(DirectoryInfo directory)
		{
			int count = 1;

			foreach ( DirectoryInfo dir in directory.GetDirectories())
			{
				count += CountItemsInDirectory(dir);
			}

			foreach ( FileInfo file in directory.GetFiles())
			{
				count++;
			}

			return count;
		}

		/// <summary>
		/// The remote current directory must be the intended parent on entry. The target is created
		/// there if missing, the method works inside it, and it returns to the parent at the end.
		/// </summary>
		private void DoUploadDirectory(string path)
		{
			DirectoryInfo info = new DirectoryInfo(path);
			
			string currentPath = this.CurrentDirectory();
			string destDir ="";

			if (currentPath.EndsWith("/"))
				destDir = currentPath + info.Name;
			else
				destDir = currentPath + "/" + info.Name;

			if(this.OnStartProcessItem!=null)
				OnStartProcessItem(_uploadedItems, _uploadingTotalOfItems);
            
			_uploadedItems++;
			if(!DirectoryExists(destDir))
				CreateDirectory(info.Name);

			// Each recursive call ends by returning to its own caller's directory, but ChangeDir
			// is repeated before the files so they land in destDir.
			ChangeDir(destDir);

			foreach (DirectoryInfo dir  in info.GetDirectories())
			{ 
				if(!_aborted)
				{
					// The child call reports again with the same counter value, because it only
					// increments after its own report.
					if(this.OnStartProcessItem!=null)
						OnStartProcessItem(_uploadedItems, _uploadingTotalOfItems);

					DoUploadDirectory( dir.FullName );

				}
			}

			ChangeDir (destDir);
			foreach (FileInfo file in info.GetFiles())
			{
				if(!_aborted)
				{
					if(this.OnStartProcessItem!=null)
						OnStartProcessItem(_uploadedItems, _uploadingTotalOfItems);

					UploadFile (file.FullName);

					_uploadedItems++;
				}
			}
          
			// Restores the caller's directory so sibling calls in the parent's loop start from the
			// same place.
			ChangeDir (currentPath);
		}

		public override void UploadDirectory(string path)
		{
			// Resets the shared state so an earlier Abort or count does not carry into this
			// transfer.
			_aborted = false;
			_uploadingTotalOfItems = 0;
			_uploadedItems = 1;

			DirectoryInfo info = new DirectoryInfo(path);
			_uploadingTotalOfItems = CountItemsInDirectory(info);

			DoUploadDirectory(path);
		}

		public override bool Aborted
		{
			get
			{
				return _aborted;
			}
		}

		public override void UploadDirectories(string[] directories)
		{
			foreach (string directory in directories)
			{
				UploadDirectory(directory);
				// Stops before the next directory once an abort has been requested; the directory
				// being uploaded finishes its current item first.
				if (_aborted)
					return;
			}
		}

		public override void ChangeDir ( string path )
		{
			Client.Chdir(path);
		}

		/// <summary>
		/// Tests existence by trying to change into the path. Any exception counts as not existing,
		/// and the previous directory is restored in both branches.
		/// </summary>
		public override bool DirectoryExists ( string path )
		{
			string storedDir = CurrentDirectory();
			try
			{
				ChangeDir ( path );
				ChangeDir ( storedDir );
				return true;
			}
			catch
			{
				ChangeDir ( storedDir );
				return false;
			}
		}

		/// <summary>
		/// Stops the running directory transfer before its next item; the next one starts
		/// unaborted.
		/// </summary>
		public override void Abort()
		{
			_aborted = true;
		}

		public override void DeleteFile(string path)
		{
			Client.Delete(path);
		}

		#endregion

		public override void DeleteDirectory(string path)
		{
			// Drops one trailing "/" unless the path is the root itself.
			if(path.EndsWith("/") && path.Length >1)
				path = path.Substring(0, path.Length -1);

			// Keeps everything up to and including the last "/": "/E/Games/Halo/" gives parent
			// "/E/Games/". A path with no "/" gives an empty string.
			string dir = path.Substring(0,path.LastIndexOf("/")+1);

			this.Client.Rmdir(path);
			this.Client.Chdir(dir);
		}

		
		public override void DownloadFile(string fileName, string saveTo)
		{
			_client.OnDownloadingFile+=new DownloadingFile(Client_OnDownloadingFile);

			try
			{
				// The client's Get takes the local target first and the remote source second.
				this._client.Get ( saveTo, fileName );
			}
			finally
			{
				_client.OnDownloadingFile-=new DownloadingFile(Client_OnDownloadingFile);
			}
		}

		/// <summary>
		/// No item count is taken here, so OnStartProcessItem receives 0 as the total throughout
		/// the download.
		/// </summary>
		public override void DownloadDirectory(string path, string saveTo)
		{
			this._client.OnDownloadingFile+=new DownloadingFile(Client_OnDownloadingFile);

			this._aborted = false;
			this._uploadingTotalOfItems = 0;
			this._uploadedItems = 1;
			try
			{
				DoDownloadDirectory(path, saveTo);
			}
			finally
			{
				_client.OnDownloadingFile-=new DownloadingFile(Client_OnDownloadingFile);
			}
		}

		private void DoDownloadDirectory(string path, string saveTo)
		{
			if (!DirectoryExists ( path ) )
				throw new Exception ( "Directory does not exist" );

			if(this.OnStartProcessItem!=null)
				OnStartProcessItem(_uploadedItems, _uploadingTotalOfItems);

			_uploadedItems++;

			// A path with no "/" uses the whole path as the folder name.
			string dirName = path.Substring ( path.LastIndexOf("/") + 1);

			string newPath = saveTo + "\\" + dirName;
			// Throws unless newPath resolves to saveTo or below it. A listed name of ".." would
			// point above saveTo and is rejected.
			CheckLocalPath ( saveTo, newPath );
			
			if ( !Directory.Exists ( newPath ) )
			{
				if(this.OnStartProcessItem!=null)
					OnStartProcessItem(_uploadedItems, _uploadingTotalOfItems);

				Directory.CreateDirectory ( newPath );
			}

			// GetDirectories also leaves the remote working directory at path. Each subdirectory
			// Path it returns is absolute, so the recursion does not depend on the current
			// directory.
			XboxDirectory dir = this.GetDirectories( path );

			foreach (XboxDirectory subDirectory in dir.SubDirectories )
			{
				if(!_aborted)
				{
					if(this.OnStartProcessItem!=null)
						OnStartProcessItem(_uploadedItems, _uploadingTotalOfItems);
					
					DoDownloadDirectory ( subDirectory.Path, newPath );
					// The counter advances once inside the child call and once more here.
					_uploadedItems++;
				}
			}

			foreach ( XboxFile file in dir.Files )
			{
				if(!_aborted)
				{
					string localFile = newPath + "\\" + file.Name;
					CheckLocalPath ( newPath, localFile );
					// Files are fetched directly rather than through DownloadFile, so they raise
					// no start event and do not advance the counter.
					_client.Get( localFile, file.Path );
				}
			}
		}

		private static void CheckLocalPath(string baseDir, string localPath)
		{
			char sep = Path.DirectorySeparatorChar;
			// Trailing separators are trimmed so "C:\Save\" and "C:\Save" compare equal.
			string fullBase = Path.GetFullPath(baseDir).TrimEnd(sep, Path.AltDirectorySeparatorChar);
			string fullPath = Path.GetFullPath(localPath).TrimEnd(sep, Path.AltDirectorySeparatorChar);
			// The prefix test includes the separator, so "C:\Save\Halo" passes while "C:\SaveX"
			// does not. Case is ignored.
			if (string.Compare(fullPath, fullBase, StringComparison.OrdinalIgnoreCase) != 0
				&& !fullPath.StartsWith(fullBase + sep, StringComparison.OrdinalIgnoreCase))
				throw new Exception("Invalid item name: " + localPath);
		}
	}
}
