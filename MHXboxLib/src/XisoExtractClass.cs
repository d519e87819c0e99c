/*
 * Extracts the entries of an Xbox-format disc image either into a local directory or to a remote
 * FTP server. Each run first lets XisoInfoClass count the entries for progress totals, checks the
 * header magic twice, then walks the directory tree recursively; each entry links to its left and
 * right siblings by offset. The local path creates folders and files relative to the process
 * current directory as it descends. The FTP path walks the tree once to build directory and file
 * records, then again to send each file, either by ordinary FTP uploads or, in boost mode, as one
 * raw byte stream after the records are announced. Progress goes out through public delegate
 * fields and counters.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using MHFtp;

namespace MHXboxLib
{
	public class XisoExtractClass
	{
		/// <summary>
		/// Expected at HEADEROFF and again in the last 20 bytes of that 2048-byte block; any other
		/// text ends the run without extracting.
		/// </summary>
		private const string HEADERDATA = "MICROSOFT*XBOX*MEDIA";
		private const int HEADERSIZE = 20;
		private const int HEADEROFF = 0x10000;
		private const int BUFFERSIZE = 0x40000;
		public StartProcessWritingFile            OnStartWritingFile;
		public WritingFile	                      OnWritingFile;
		public StartProcessOfItem                 OnStartProcessItem;
        public ConnectingFTP                      OnConnectingFTP;
        public ConnectedFTP                       OnConnectedFTP;
		private MHFtp.FTPClient                   ftp         = null;
		/// <summary>
		/// True when the FTPClient came from the caller: login is skipped and the client stays open
		/// afterwards, whereas a client that extractiso creates is logged in and quit at the end.
		/// </summary>
		private bool                              externalFTPConnection = false;
		private TcpClient                         client      = null;
		private NetworkStream                     stream      = null;
		private FileStream                        xisofs;
		private StreamReader                      xisoReader;

		public int    Nbfiles              = 0;
		public int    Nbdir                = 0;
		public string xisofilename         = null;
		/// <summary>
		/// Checked only by handlinghdd; once false, every later call prints Cancel and returns
		/// before reading its entry.
		/// </summary>
		public bool   docontinue           = true;
		/// <summary>
		/// Progress for callers: currentfile is the name plus size in whole KB, sendsize the
		/// current file's bytes passed on, sendfile and sendsizefile the count and bytes of
		/// finished files. A 10000-byte file shows as "name [9 KB]", since 10000/1024 is 9 in
		/// integer division.
		/// </summary>
		public string currentfile          = null;
		public double currentsize          = 0;
		public double sendfile             = 0;
		public double sendsize             = 0;
		public double totsendsize          = 0;
		public double sendsizefile         = 0;
		private XisoInfoClass infoClass;
		private bool  hdd                  = false;
		/// <summary>
		/// Counts every tree entry visited, skipped names included, and is reported against
		/// infoClass.Nbdir + infoClass.Nbfiles as the total.
		/// </summary>
		private int currentItemNr          = 0;
		private bool _boostMode            = false;
		/// <summary>
		/// Boost-mode records from handlingftplist: "D,&lt;path&gt;" names the directory the
		/// following files belong to, "F,&lt;name&gt;,&lt;size&gt;" a file, in the order the files
		/// are later streamed.
		/// </summary>
		ArrayList FileDirlist              = new ArrayList();

		private bool bAbort = false;

        /// <summary>
        /// Sets the flag polled during the tree walks and between chunks in the local and plain FTP
        /// copy loops; the current chunk finishes first.
        /// </summary>
        public void Abort()
        {
            this.bAbort = true;
        }

		private bool bException = false;
		public bool ExceptionRaised
		{
			get
			{
				return this.bException;
			}
		}
		public bool Aborted
		{
			get
			{
				return this.bAbort;
			}
		}

		public void ExtractIsoToHDD(string XISOFile, string OutputDirectory, string GameDirectory)
		{
			hdd = true;
			this.extractiso( XISOFile, OutputDirectory, GameDirectory, "", 0, "", "" );
		}

		public void ExtractIsoToXBOX(string XISOFile, string XBOXDirectory, string GameDirectory, string IP, int Port, string UserName, string Password)
		{
			hdd = false;
			this._boostMode = false;
			this.externalFTPConnection = false;
			this.extractiso( XISOFile, XBOXDirectory, GameDirectory, IP, Port, UserName, Password );
		}
		private bool FtpUsingBoostMode()
		{
			return this._boostMode;
		}
		/// <summary>
		/// The caller's client must already be logged in, since login is skipped, and it is left
		/// open; boostMode selects the single-stream transfer.
		/// </summary>
		public void ExtractIsoToXBOX(string XISOFile, string XBOXDirectory, string GameDirectory, FTPClient ftp, bool boostMode )
		{
			this._boostMode              = boostMode;
			this.ftp                     = ftp;
			this.externalFTPConnection   = true;
			hdd                          = false;
			this.extractiso( XISOFile, XBOXDirectory, GameDirectory, ftp.RemoteHost, ftp.PortNumber, "", "" );
		}


		public void extractiso( string xisofile, string xboxdir, string gamedir, string IP, int port, string user, string pass )
		{

			// first check the file !!!!
			infoClass                  = new XisoInfoClass();
			infoClass.xisofilename     = xisofile;	
			infoClass.getfileiniso();


			xisofilename = xisofile;
			FileDirlist.Clear();

			// The walks below share this reader; each entry visit seeks to its own offset first,
			// so recursion may move the position freely.
			xisofs = new FileStream( xisofile, FileMode.Open, FileAccess.Read );
			xisoReader = new StreamReader( xisofs );

			sendsize = 0;
			sendfile = 0;
			sendsizefile = 0;

			if ( hdd )
			{
				// From here the local walk uses relative paths: the current directory, which
				// applies to the whole process, moves to xboxdir and then into gamedir, which is
				// created if absent.
				System.IO.Directory.SetCurrentDirectory(xboxdir);
				System.IO.Directory.CreateDirectory( gamedir );
				System.IO.Directory.SetCurrentDirectory( gamedir );	
			}
			
			xisoReader.BaseStream.Seek( HEADEROFF, SeekOrigin.Begin);

			//read data block
			byte[] fheader = new byte[HEADERSIZE];
			int result = xisoReader.BaseStream.Read(fheader, 0, fheader.Length);

			// A zero-byte read means the file ends before the header; all work is skipped and only
			// the streams are closed.
			if ( result != 0 )
			{
				string ssheader = Encoding.ASCII.GetString(fheader, 0, HEADERSIZE);

				fheader = null;

				// check header magic:
				if ( !ssheader.Equals(HEADERDATA) )
				{
					System.Console.WriteLine("Error file doesnt appear to be a xbox iso image");
					xisoReader.Close();
					return;
				}

				// Now [16]=4 byte:    "root directory sector as LSB"
				// Now [20]=4 byte:    "root directory size    as LSB"
				// branch into recursive read functions beginning with the tree root:
				byte[] pint = new byte[4];
				result  = xisoReader.BaseStream.Read(pint, 0, 4);
				// Little-endian 32-bit value: bytes 10 00 00 00 give 16, putting the root table at
				// byte 16*2048 = 32768.
				long dirtablesector = (((pint[3] << 24) + (pint[2] << 16) + (pint[1] << 8) +  pint[0]));

				pint  = new byte[4];
				result  = xisoReader.BaseStream.Read(pint, 0, 4);
				long dirtablesize   = (((pint[3] << 24) + (pint[2] << 16) + (pint[1] << 8) +  pint[0]));

				// skip chars 24-36 reserved for microsoft
				xisoReader.BaseStream.Seek( 8, SeekOrigin.Current );

				// skip to end of block all data are reserved for microsoft
				xisoReader.BaseStream.Seek( 1992, SeekOrigin.Current );
				
				// check the mediainfo string again!
				fheader = new byte[HEADERSIZE];
				// The reads took 20 + 4 + 4 bytes and the skips 8 + 1992 more, 2028 in all, so
				// this reads the last 20 bytes of the 2048-byte block.
				result = xisoReader.BaseStream.Read(fheader, 0, fheader.Length);
				ssheader = Encoding.ASCII.GetString(fheader, 0, fheader.Length);
				if ( !ssheader.Equals(HEADERDATA) )
				{
					System.Console.WriteLine("Error possible corruption?");
					xisoReader.Close();
					return;
				}
				fheader = null;
                ssheader = null;
				if ( hdd )
				{
					handlinghdd( dirtablesector*2048, dirtablesector);
					// go backward if HDD
					System.IO.Directory.SetCurrentDirectory(@"..");
				}
				else
				{
					FileDirlist.Add("D," + xboxdir+gamedir);
					handlingftplist( dirtablesector*2048, dirtablesector,xboxdir+gamedir,xboxdir+gamedir );
				}

                   
				if ( !hdd )
				{
                    try
                    {
                        if (!this.externalFTPConnection)
                        {
                            if (OnConnectingFTP != null)
                                OnConnectingFTP(IP, port);
                            ftp = new FTPClient(IP, port);

                            if (OnConnectedFTP != null)
                                OnConnectedFTP(IP, port);

                            ftp.Login(user, pass);
                        }
                        
						//Force transfer mode to BINARY 
						ftp.System();
						ftp.TransferType = FTPTransferType.BINARY;

						ftp.ConnectMode = FTPConnectMode.ACTIVE;

						

						// If BOOST mode CONVERT FTP SERVER INTO BOOST SERVER & TRANSMIT DATA
						if ( FtpUsingBoostMode() )
						{
							// Boost mode: the SITE commands announce the record count, FileList
							// takes FileDirlist and returns a port, and a raw TCP connection to
							// that port carries every file's bytes back to back.
							ftp.Site("FREEROOTSPACEDISABLE");
							ftp.Site("BOOST SUPPORTED");
							ftp.Site("BOOST START UPLOAD " + FileDirlist.Count);
							int bPort = ftp.FileList(FileDirlist);

							client = new TcpClient( ftp.RemoteHost , bPort);	
							stream = client.GetStream(); 
						}
						else
						{
							if ( !FtpUsingBoostMode() )
							{
                                try
                                {
							        // The target root is entered, or created and then entered when
							        // Chdir throws; the relative Chdir and upload calls in the
							        // walk depend on it.
							        ftp.Chdir( xboxdir+gamedir );
                                }
                                catch
                                {
                                    ftp.Mkdir(xboxdir + gamedir);
                                    ftp.Chdir(xboxdir + gamedir);
                                }
							}
						}

						// Walks in the same order as handlingftplist, so files reach the boost
						// socket in the order the records announced them.
						handlingftpdata( dirtablesector*2048, dirtablesector );

                        if (this.Aborted)
                        {
                            ftp.Abort();
                            ftp.GetLastReply();                            
                        }

						if ( FtpUsingBoostMode() )
						{
							ftp.GetLastReply();
						} 
                    }
                    catch (ArgumentNullException e)
                    {
                        bException = true;
                        Console.WriteLine("ArgumentNullException: {0}", e);
                    }
                    catch (SocketException e)
                    {
                        bException = true;
                        Console.WriteLine("SocketException: {0}", e);
                    }
					finally
					{
                        // Runs on success and on any exception: the boost socket is closed and
                        // cleared, and only a client created in this method is quit.
                        if ( this.client != null )
                            this.client.Close();

                        this.client = null;
                        this.stream = null;

                        if (!this.externalFTPConnection && ftp != null)
                        {
                            ftp.QuitXbox();
                            ftp = null;
                        }
                    } 				

				}//!hdd

			}// result != 0


			// done!

			xisoReader.Close();
            xisofs.Close();
			xisoReader    = null;
			xisofs        = null;

            GC.Collect();
		}//function



		/// <summary>
		/// Visits one entry and, after it, its right then left sibling; dtable is the sector of the
		/// table holding the entry. An entry is 14 header bytes (2+2+4+4+1+1) followed by fnamelen
		/// name bytes. Directories are created and entered, files go to extracthdd, and a name that
		/// fails IsPlainEntryName is skipped along with its whole subtree.
		/// </summary>
		private void handlinghdd( long offset, long dtable )
		{
			if ( bAbort )
			{
				return;
			}

			if ( !docontinue )
			{
				System.Console.WriteLine("Cancel");
				return;
			}

			dirent cur = new dirent();
			xisoReader.BaseStream.Seek( offset, SeekOrigin.Begin );

			byte[] pint = new byte[2];
			xisoReader.BaseStream.Read( pint, 0, pint.Length);				 
			cur.ltable = ((pint[1] << 8) +  pint[0]);

			xisoReader.BaseStream.Read( pint, 0, pint.Length);				 
			cur.rtable = ((pint[1] << 8) +  pint[0]);
			
			pint       = new byte[4];
			xisoReader.BaseStream.Read( pint, 0, pint.Length);	
			cur.sector = (pint[3] << 24) + (pint[2] << 16) + (pint[1] << 8) +  pint[0];

			xisoReader.BaseStream.Read( pint, 0, pint.Length);				
			cur.size = (pint[3] << 24) + (pint[2] << 16) + (pint[1] << 8) +  pint[0];

			pint = new byte[1];
			xisoReader.BaseStream.Read( pint, 0, pint.Length);					
			cur.attribs = pint[0];
			
			xisoReader.BaseStream.Read( pint, 0, pint.Length);				
			cur.fnamelen = pint[0];

			pint = new byte[cur.fnamelen];
			xisoReader.BaseStream.Read(pint, 0, pint.Length);
			cur.fname = Encoding.ASCII.GetString( pint, 0, cur.fnamelen);
			pint = null;
			currentItemNr++;

			if ( OnStartProcessItem != null )
				OnStartProcessItem( currentItemNr, infoClass.Nbdir + infoClass.Nbfiles );

			if ( !IsPlainEntryName( cur.fname ) )
			{
				System.Console.WriteLine("Skipping entry with invalid name");
			}
			else if ( cur.attribs == 16 )
			{
				// Attribute 16 marks a directory; entering it makes its files land inside it, and
				// the step back afterwards restores the parent. Sector 0 leaves it empty.
				System.IO.Directory.CreateDirectory( cur.fname);
				System.IO.Directory.SetCurrentDirectory(cur.fname);
				Nbdir++;
				if ( cur.sector > 0 )				
					handlinghdd( cur.sector*2048L, cur.sector );

				System.IO.Directory.SetCurrentDirectory(@"..");
			}
			else
			{
				currentfile = cur.fname + " [" + cur.size/1024 + " KB]";
				totsendsize = cur.size;
				sendsize    = 0;

				if ( this.OnStartWritingFile != null )
					OnStartWritingFile( cur.fname );

				this.extracthdd( cur );

				sendfile++;
				sendsizefile+=cur.size; 
			}

			// Checked again so that an abort during this file's copy also stops the sibling walk.
			if ( bAbort )
			{
				return;
			}

			// Sibling offsets count 4-byte units from the table start: dtable 33 and rtable 5 give
			// 33*2048 + 5*4 = 67604.
			if ( cur.rtable != 0 )	
				handlinghdd( dtable*2048+cur.rtable*4, dtable );

			if ( cur.ltable != 0 ) 	
				handlinghdd( dtable*2048+cur.ltable*4, dtable );
		}//function




		/// <summary>
		/// Limits a name read from the image to one item in the current directory: empty, "." and
		/// ".." are refused, as is any character from Path.GetInvalidFileNameChars, which includes
		/// the directory separator.
		/// </summary>
		private static bool IsPlainEntryName( string name )
		{
			if ( name == null || name.Length == 0 || name == "." || name == ".." )
				return false;
			return name.IndexOfAny( Path.GetInvalidFileNameChars() ) < 0;
		}

		public struct dirent {
			public long ltable;
			public long rtable;
			public long sector;
			public long size;
			public int attribs;
			public int fnamelen;
			public string fname;
		}

		/// <summary>
		/// Copies cur.size bytes from cur.sector*2048 into cur.fname, replacing any existing file,
		/// in 4096-byte chunks, and calls OnWritingFile before each chunk; 10000 bytes give chunks
		/// of 4096, 4096 and 1808, reported at 0, 4096 and 8192. Returns false if aborted mid-file,
		/// which leaves the partial file in place.
		/// </summary>
		private bool extracthdd( dirent cur )
		{		
			xisoReader.BaseStream.Seek(cur.sector*2048L, SeekOrigin.Begin);

			// Seek the current file.
			
			FileStream writingStream = new FileStream(cur.fname, FileMode.Create);
			BinaryWriter binaryFileWriter = new BinaryWriter(writingStream);
			int block;
			block = 4096;

			byte[] buffer = new byte[block];
			int size       = (int)cur.size;
			sendsize       = 0;
			IOException excep = null;

			try
			{
				
				while ( size > 0 )
				{
					if ( bAbort )
					{
						binaryFileWriter.Close();	
						buffer = null;
						return false;
					}

					if ( size > block )
					{
						if ( this.OnWritingFile != null )
							OnWritingFile( cur.fname, (long)sendsize, cur.size );

						size -= block;
						sendsize += block;
						xisoReader.BaseStream.Read(buffer, 0, buffer.Length);
						binaryFileWriter.Write(buffer);
					}
					else
					{
						if ( this.OnWritingFile != null )
							OnWritingFile( cur.fname, (long)sendsize, cur.size );

						xisoReader.BaseStream.Read(buffer, 0, size);
						binaryFileWriter.Write(buffer, 0 ,size );
						sendsize += size;
						size -= size; 
					}
				}
			}
		    catch ( IOException ex )
		    {
				// The exception is held so that the writer and the file are closed before it is
				// rethrown below.
				excep = ex;
			}
			finally
			{
				binaryFileWriter.Close();	
				buffer = null; 
			}

			try
			{
				writingStream.Close();
			}
			catch (IOException e)
			{
			
			}
			// see if an exception occurred
			if( excep != null )
				throw excep;
            
			return true;
		}



		/// <summary>
		/// Builds FileDirlist in the same visit order as handlingftpdata, without sending any data.
		/// A directory s under path R holding a 5-byte file b adds "D,R\s", "F,b,5", then "D,R", so
		/// the records after the subtree belong to R again.
		/// </summary>
		private void handlingftplist( long offset, long dtable, string fullpath, string oldpath )
		{
			dirent cur = new dirent();
			string block   = null;

			xisoReader.BaseStream.Seek(offset, SeekOrigin.Begin);
			byte[] pint   = new byte[2];
			xisoReader.BaseStream.Read(pint, 0, pint.Length);				 
			cur.ltable = ((pint[1] << 8) +  pint[0]);

			xisoReader.BaseStream.Read(pint, 0, pint.Length);				
			cur.rtable = ((pint[1] << 8) +  pint[0]);

			pint  = new byte[4];
			xisoReader.BaseStream.Read(pint, 0, pint.Length);	
			cur.sector = (pint[3] << 24) + (pint[2] << 16) + (pint[1] << 8) +  pint[0];
			
			xisoReader.BaseStream.Read(pint, 0, pint.Length);				
			cur.size = (pint[3] << 24) + (pint[2] << 16) + (pint[1] << 8) +  pint[0];
			
			pint  = new byte[1];	
			xisoReader.BaseStream.Read(pint, 0, pint.Length);				
			cur.attribs = pint[0];
			
			xisoReader.BaseStream.Read(pint, 0, pint.Length);				
			cur.fnamelen = pint[0];

			pint   = new byte[cur.fnamelen];
			xisoReader.BaseStream.Read(pint, 0, pint.Length);				
			cur.fname = Encoding.ASCII.GetString( pint, 0, cur.fnamelen);
			pint = null;

			if ( !IsPlainEntryName( cur.fname ) )
			{
				System.Console.WriteLine("Skipping entry with invalid name");
			}
			else if ( cur.attribs == 16 )
			{
				oldpath = fullpath;
				fullpath += "\\" + cur.fname;
				block = "D,"+fullpath;
				FileDirlist.Add( block );
				handlingftplist( cur.sector*2048, cur.sector,fullpath,oldpath );

				fullpath = oldpath;
				block = "D,"+fullpath;
				FileDirlist.Add( block );
			}
			else
			{
				block = "F,"+ cur.fname + ","+cur.size;
				FileDirlist.Add( block );
			}

			if ( cur.rtable != 0 )
			{				
				handlingftplist( dtable*2048+cur.rtable*4, dtable,fullpath,oldpath ); 
			}
			if ( cur.ltable != 0 ) 
			{
				handlingftplist( dtable*2048+cur.ltable*4, dtable,fullpath,oldpath ); 				
			}
			block = null;
		}

		/// <summary>
		/// Upload walk, in the same order as handlingftplist. When boost mode is off, directories
		/// are entered on the server, and created first if Chdir fails. After its subtree, each
		/// directory is left with Chdir .. and files go to extractftpdata. An abort seen before a
		/// file returns before its siblings.
		/// </summary>
		private void handlingftpdata( long offset, long dtable  )
		{
			currentItemNr++;
			dirent cur = new dirent();

			xisoReader.BaseStream.Seek(offset, SeekOrigin.Begin);
			byte[] pint   = new byte[2];
			xisoReader.BaseStream.Read(pint, 0, pint.Length);
			cur.ltable = ((pint[1] << 8) +  pint[0]);

			xisoReader.BaseStream.Read(pint, 0, pint.Length);				 
			cur.rtable = ((pint[1] << 8) +  pint[0]);

			pint  = new byte[4];
			xisoReader.BaseStream.Read(pint, 0, pint.Length);
			cur.sector = (pint[3] << 24) + (pint[2] << 16) + (pint[1] << 8) +  pint[0];
			
			xisoReader.BaseStream.Read(pint, 0, pint.Length);				
			cur.size = (pint[3] << 24) + (pint[2] << 16) + (pint[1] << 8) +  pint[0];

			pint  = new byte[1];
			xisoReader.BaseStream.Read(pint, 0, pint.Length);				    			
			cur.attribs = pint[0];
			
			xisoReader.BaseStream.Read(pint, 0, pint.Length);				    			
			cur.fnamelen = pint[0];

			pint   = new byte[cur.fnamelen];
			xisoReader.BaseStream.Read(pint, 0, pint.Length);				
			cur.fname = Encoding.ASCII.GetString( pint, 0, cur.fnamelen);
			pint = null;

			if ( !IsPlainEntryName( cur.fname ) )
			{
				System.Console.WriteLine("Skipping entry with invalid name");
			}
			else if ( cur.attribs == 16 )
			{
				/// go into the directory
				if ( !FtpUsingBoostMode() )
				{
					try 
					{ 
						ftp.Chdir(cur.fname); 
					}
					catch (Exception e) 
					{ 
						ftp.Mkdir(cur.fname); 
						ftp.Chdir(cur.fname);
					}
				}

				if ( OnStartProcessItem != null )
					OnStartProcessItem( currentItemNr, infoClass.Nbfiles + infoClass.Nbdir );

				handlingftpdata( cur.sector*2048, cur.sector );
				ftp.Chdir(@"..");
			}
			else 
			{
				// transmit the file	
				currentfile = cur.fname + " [" + cur.size/1024 + " KB]";
				totsendsize = cur.size;
				sendsize    = 0;

				if ( OnStartWritingFile != null )
					OnStartWritingFile( cur.fname );

				if ( OnStartProcessItem != null )
					OnStartProcessItem( currentItemNr, infoClass.Nbfiles + infoClass.Nbdir );

				if ( bAbort )
				{
					return;
				}


				this.extractftpdata( cur );

				sendfile++;
				sendsizefile+=cur.size; 

			}

			if ( cur.rtable != 0 )
				handlingftpdata( dtable*2048+cur.rtable*4, dtable );

			if ( cur.ltable != 0 )
				handlingftpdata( dtable*2048+cur.ltable*4, dtable );
		}//function


		/// <summary>
		/// Sends one file in 4096-byte chunks from cur.sector*2048. In boost mode the bytes go
		/// straight onto the shared socket. Otherwise they go through the upload InitPut opens in
		/// the server's current directory, which is flushed and closed before the server reply is
		/// read. Abort is polled in the plain path only, where it closes the upload and reads the
		/// reply before returning false.
		/// </summary>
		private bool extractftpdata( dirent cur  )
		{
            
			xisoReader.BaseStream.Seek(cur.sector*2048L, SeekOrigin.Begin);
			int block;
			block = 4096;

			byte[] buffer = new byte[block];
			int size = (int) cur.size;

			if ( FtpUsingBoostMode() )
			{
				while ( size > 0 )
				{
					if ( size > block )
					{
						if ( this.OnWritingFile != null )
							OnWritingFile( cur.fname, (long)sendsize, cur.size );

						size -= block;
						sendsize += block;
						xisoReader.BaseStream.Read( buffer, 0, buffer.Length );
						// Bytes go out with no per-file framing; each file's extent on the socket
						// is the size given in its F record.
						stream.Write( buffer, 0, buffer.Length );

					}
					else
					{
						if ( this.OnWritingFile != null )
							OnWritingFile( cur.fname, (long)sendsize, cur.size );

						xisoReader.BaseStream.Read( buffer, 0, size );
						stream.Write( buffer, 0, size );
						sendsize += size;
						size -= size;
					}
				}
			}
			else
			{
                 
				ftp.InitPut( cur.fname, false );  
				BinaryWriter transferData = new BinaryWriter( ftp.GetDataStream() );
				
				while ( size > 0 )
				{ 
					if ( size > block )
					{
						if ( this.OnWritingFile != null )
							OnWritingFile( cur.fname, (long)sendsize, cur.size );

						if ( bAbort )
						{
							transferData.Close();
							ftp.GetLastReply();
							return false;
						}

						size -= block;
						sendsize += block;
						xisoReader.BaseStream.Read(buffer,0, buffer.Length);
						transferData.Write( buffer, 0, buffer.Length );
					}
					else
					{
						if ( this.OnWritingFile != null )
							OnWritingFile( cur.fname, (long)sendsize, cur.size );

						if ( bAbort )
						{
							transferData.Close();
							ftp.GetLastReply();
							return false;
						}
						
						xisoReader.BaseStream.Read(buffer, 0, size);
						transferData.Write( buffer, 0, size );
						sendsize += size;
						size -= size;
					}
				}

				// done!!

				transferData.Flush();
				transferData.Close();
				ftp.GetLastReply();
				
			}
			this.sendsize = size;
            
			buffer = null;
			return true;
		}




	}//class
}//namespace
