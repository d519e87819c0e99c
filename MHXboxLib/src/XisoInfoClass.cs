/*
 * Inspects an Xbox-format disc image: checks the header magic and gathers totals for callers,
 * namely entry counts, summed file sizes and the image size. getfileiniso needs xisofilename set
 * first; it validates the header twice and walks the entry tree recursively through
 * countfileiniso. When xbe is true, it also lets ParseXBE read the title name and a region value
 * from a matching executable. The counters only ever grow, and XisoExtractClass creates a fresh
 * instance for each run.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace MHXboxLib
{
	public class XisoInfoClass
	{
		FileStream   xisofs;
		StreamReader xisoReader;

		/// <summary>
		/// Set at the end of getfileiniso from the file length: isosize in whole MiB, isosizebytes
		/// in whole KiB; 7340032 bytes give 7 and 7168.
		/// </summary>
		public long    isosize           = 0 ;
		public long    isosizebytes      = 0 ;
		public long    totfilesize       = 0 ;
		public int     Nbfiles           = 0 ;
		public int     Nbdir             = 0 ;		

		public string  GameName          = null;
		public string  GameRootFolder    = null;
		public string  GameFolder        = null;
		public int     GameRegion        = 0 ;
		/// <summary>
		/// Must be true before getfileiniso for GameName, GameFolder and GameRegion to be filled.
		/// </summary>
		public bool    xbe               = false;
		/// <summary>
		/// Starts true and is only set false, by a failed first magic check.
		/// </summary>
		public bool    IsAXboxIso        = true;
		public string  xisofilename      = null;


		/// <summary>
		/// Returns true only when the 20 bytes at 0x10000 equal the header magic. Returns false
		/// when they differ (which also clears IsAXboxIso), when the file is too short to read
		/// there, or when seeking fails.
		/// </summary>
		public bool FileIsAXboxFile( string path )
		{
  			xisofs         = new FileStream( path, FileMode.Open, FileAccess.Read );
			xisoReader     = new StreamReader( xisofs );

			try
			{
				xisoReader.BaseStream.Seek(0, SeekOrigin.End); // seek end for get the number of bytes
			}
			catch ( Exception e ) 
			{
				System.Console.WriteLine( "Exception: {0}", e.ToString() );
				System.Console.WriteLine("Can't read xISO! It is most probably corrupted!" );
              
				return false;
			}                       
                        
			xisoReader.BaseStream.Seek(0x10000, SeekOrigin.Begin);			

			//read data block
			byte[] fheader = new byte[20];
			int result = xisoReader.BaseStream.Read(fheader, 0, fheader.Length);
		
			if ( result != 0 )
			{
				string ssheader = Encoding.ASCII.GetString(fheader, 0, 20);
				fheader = null;				
				xisoReader.Close();
				if ( !ssheader.Equals("MICROSOFT*XBOX*MEDIA") )
				{		
					this.IsAXboxIso = false;
					return false;
				}
				return true;
			}	
			xisoReader.Close();
			return false;
		}

		/// <summary>
		/// Needs xisofilename. On a first magic mismatch IsAXboxIso becomes false and nothing is
		/// counted; a mismatch at the second check, 2028 bytes later, stops before counting and
		/// before the sizes are set.
		/// </summary>
		public void getfileiniso()
		{
			// Open the xiso file for reading
			
			
			xisofs         = new FileStream( xisofilename, FileMode.Open, FileAccess.Read );
			xisoReader     = new StreamReader( xisofs );

			try
			{
				xisoReader.BaseStream.Seek(0, SeekOrigin.End); // seek end for get the number of bytes
			}
			catch ( Exception e ) 
			{
				System.Console.WriteLine( "Exception: {0}", e.ToString() );
				System.Console.WriteLine("Can't read xISO! It is most probably corrupted!" );
              
				return;
			}                       


			// Now read the stuff and make it all work.
			
			xisoReader.BaseStream.Seek(0x10000, SeekOrigin.Begin);
			
			//read data block
			byte[] fheader = new byte[20];
            
			int result = xisoReader.BaseStream.Read(fheader, 0, fheader.Length);
			if ( result != 0 )
			{
				string ssheader = Encoding.ASCII.GetString(fheader, 0, 20);
				fheader = null;

				// check header magic:
				if ( !ssheader.Equals("MICROSOFT*XBOX*MEDIA") )
				{
					this.IsAXboxIso = false;
					xisoReader.Close();
					return;
				}

				// Now [16]=4 byte:    "root directory sector as LSB"
				// Now [20]=4 byte:    "root directory size    as LSB"
				// branch into recursive read functions beginning with the tree root:
				byte[] pint = new byte[4];
				result  = xisoReader.BaseStream.Read(pint, 0, 4);
				// Little-endian sector of the root table; a value of 16 would place it at 16*2048
				// = 32768.
				long dirtablesector = (((pint[3] << 24) + (pint[2] << 16) + (pint[1] << 8) +  pint[0]));


				pint  = new byte[4];
				result = xisoReader.BaseStream.Read(pint, 0, 4);
				long dirtablesize   = (((pint[3] << 24) + (pint[2] << 16) + (pint[1] << 8) +  pint[0]));

				// skip chars 24-36 reserved for microsoft
				xisoReader.BaseStream.Seek(8, SeekOrigin.Current);

				// skip to end of block all data are reserved for microsoft
				xisoReader.BaseStream.Seek(1992, SeekOrigin.Current);

				// check the mediainfo string again!
				fheader = new byte[20];
				result = xisoReader.BaseStream.Read(fheader, 0, 20);
				ssheader = Encoding.ASCII.GetString(fheader, 0, 20);
				if ( !ssheader.Equals("MICROSOFT*XBOX*MEDIA") )
				{
					System.Console.WriteLine("Error possible corruption");
					xisoReader.Close();
					return;
				}
				fheader = null;
	            ssheader = null;
				// all parsed, start getting the files expanded on the HDD.

				countfileiniso( dirtablesector*2048, dirtablesector );
			}

			// get the upper limit!
			isosizebytes         = xisofs.Length/1024 ;
			isosize              = xisofs.Length;
			isosize              = isosize>>20;

			xisoReader.Close();
			xisofs.Close();
			xisoReader    = null;
			xisofs        = null;

			GC.Collect();
		}//function

		/// <summary>
		/// Counts one entry, its subdirectory and then its right and left siblings, in the order
		/// the extraction walks use, adding to Nbdir, Nbfiles and totfilesize. Each call seeks to
		/// its own offset first, which lets ParseXBE move the shared stream in between. A directory
		/// with sector 0 is counted, with nothing to visit.
		/// </summary>
		private void countfileiniso( long offset, long dtable )
		{
			MHXisoEntry cur      = new MHXisoEntry();
			
			xisoReader.BaseStream.Seek(offset, SeekOrigin.Begin);
			byte[] pint   = new byte[2];
			xisoReader.BaseStream.Read(pint, 0, pint.Length);				 
			cur.LNode = ((pint[1] << 8) +  pint[0]);

			xisoReader.BaseStream.Read(pint, 0, pint.Length);				 
			cur.RNode = ((pint[1] << 8) +  pint[0]);

			pint  = new byte[4];
			xisoReader.BaseStream.Read(pint, 0, pint.Length);
			cur.EntrySector = (pint[3] << 24) + (pint[2] << 16) + (pint[1] << 8) +  pint[0];
			
			xisoReader.BaseStream.Read(pint, 0, pint.Length);				
			cur.EntrySize = (pint[3] << 24) + (pint[2] << 16) + (pint[1] << 8) +  pint[0];

			pint  = new byte[1];
			xisoReader.BaseStream.Read(pint, 0, pint.Length);				    			
			cur.Attributes = pint[0];

			xisoReader.BaseStream.Read(pint, 0, pint.Length);				    			
			cur.FileNameLength = pint[0];

			pint   = new byte[cur.FileNameLength];
			xisoReader.BaseStream.Read(pint, 0, pint.Length);
			cur.FileNameString = Encoding.ASCII.GetString( pint, 0, cur.FileNameLength);
			pint   = null;

			// Attribute 0x10 marks a directory, the same test as the value 16 in XisoExtractClass.
			if (cur.Attributes == 0x10)
			{
				Nbdir++;
				if (cur.EntrySector > 0)	
					countfileiniso( cur.EntrySector*2048, cur.EntrySector );
			}
			else 
			{
				Nbfiles++;
				this.totfilesize += cur.EntrySize;
		
				if ( xbe )
				{
					// The suffix test matches both "default.xbe" and "Default.xbe".
					if ( cur.FileNameString.EndsWith("efault.xbe") )
			    		ParseXBE( cur );
				}
			}
			
			// Offsets count 4-byte units from the table start: sector 33 and RNode 5 give 33*2048
			// + 20 = 67604.
			if ( cur.RNode != 0 )
				countfileiniso( dtable*2048+cur.RNode*4, dtable );
			if (cur.LNode != 0) 
				countfileiniso( dtable*2048+cur.LNode*4, dtable );

		}

		/// <summary>
		/// Fills GameName, GameFolder and GameRegion from the matched entry cur.
		/// </summary>
		private void ParseXBE( MHXisoEntry cur )
		{
			xisoReader.BaseStream.Seek(cur.EntrySector*2048, SeekOrigin.Begin);
			long prevFilePos = cur.EntrySector*2048;

			//Copy File into MemoryStream
			int block      = 4096;
			byte[] buffer  = new byte[block];
			int size       = (int)cur.EntrySize;
			
			// The whole file is copied so that positions measured from the file start are valid
			// both in msStream and in the image at prevFilePos.
			MemoryStream msStream = new MemoryStream( size );

			while ( size > 0 )
			{
				if ( size > block )
				{
					size -= block;
					xisoReader.BaseStream.Read(buffer, 0, buffer.Length);
					msStream.Write( buffer, 0, buffer.Length );
				}
				else 
				{
					xisoReader.BaseStream.Read(buffer, 0, size);
					msStream.Write( buffer, 0, size );
					size -= size;
				}
			}


			// Name Ascii
			msStream.Seek(280,SeekOrigin.Begin);

			// Go in the xiso Starting File into original dir, read 2 byte
			xisoReader.BaseStream.Seek(prevFilePos+280, SeekOrigin.Begin);
			buffer                   = new byte[2];
			xisoReader.BaseStream.Read(buffer, 0, buffer.Length);

			// Little-endian 16-bit value at byte 280 of the file, used as the certificate's offset
			// from the file start.
			int position             = (buffer[1] << 8) + buffer[0];
			xisoReader.BaseStream.Seek( prevFilePos+position, SeekOrigin.Begin );

			XBECertificate cert = new XBECertificate();	
            
			// Marshal.SizeOf gives 376 bytes for XBECertificate; copying them through unmanaged
			// memory lets PtrToStructure fill the fixed arrays, and that memory is freed right
			// after.
			buffer                 = new byte[Marshal.SizeOf( cert )];
			xisoReader.BaseStream.Read( buffer, 0, buffer.Length);	          
            
			int certSize           = buffer.Length;
			IntPtr i               = Marshal.AllocHGlobal( certSize );
			Marshal.Copy(buffer,0,i,certSize);
			cert                   = (XBECertificate) Marshal.PtrToStructure( i, typeof(XBECertificate)  );
			Marshal.FreeHGlobal(i);

			xisoReader.BaseStream.Seek(prevFilePos+12, SeekOrigin.Begin);
			buffer                 = new byte[80];        
			xisoReader.BaseStream.Read( buffer, 0, buffer.Length);	
			
			// now check 
			System.Text.Encoding unicode = System.Text.Encoding.Unicode;
			System.Text.Encoding ascii   = System.Text.Encoding.ASCII;
            
			// The 40 bytes of m_title_name decode as 20 UTF-16 units; the conversion to ASCII
			// turns any non-ASCII character into '?'.
			string uw                    = unicode.GetString( cert.m_title_name );
			byte[] unicodeBytes          = unicode.GetBytes( uw );

			byte[] asciiBytes            = System.Text.Encoding.Convert( unicode, ascii, unicodeBytes );

			char[] asciiChars            = new char[ascii.GetCharCount( asciiBytes, 0, asciiBytes.Length)];
			ascii.GetChars( asciiBytes, 0, asciiBytes.Length, asciiChars, 0 );

			char[] asciiChars2           = new char[ascii.GetCharCount( asciiBytes, 0, asciiBytes.Length)];
			
			// FTP SUPPORT ONLY ALFANUM
			int j;
			for ( j = 0; j<asciiChars.Length; j++ )
			{
				// GameFolder gets a space in place of each punctuation character, '?' included,
				// while GameName keeps the converted text.
				if ( !Char.IsPunctuation( asciiChars[j] ) )
				{
					asciiChars2[j] = asciiChars[j];
				}
				else
				{
					asciiChars2[j] = ' ';
				}
			}


			this.GameName    =  new string( asciiChars );
			this.GameFolder  =  new string( asciiChars2 );



			msStream.Seek( position, SeekOrigin.Begin );

			// 160 bytes past the certificate start in the in-memory copy, which uses the same
			// offsets as the file.
			msStream.Seek( 160, SeekOrigin.Current );
			buffer             = new byte[2];
			msStream.Read(buffer, 0, buffer.Length);				    			
			this.GameRegion    =  (buffer[1] << 8) +  buffer[0];
            buffer = null;
            unicode = null;
            ascii = null;
            uw = null;
            asciiBytes = null;
            unicodeBytes = null;
            asciiChars = null;
            asciiChars2 = null;

			// Now read, the # of section and the starting point! 
			msStream.Seek(368, SeekOrigin.Current);
			byte[] sectionbyte    = new byte[4];
			msStream.Read(sectionbyte, 0, sectionbyte.Length);
			msStream.Seek(372, SeekOrigin.Current);

			byte[] sectionbyte2   = new byte[4];
			msStream.Read(sectionbyte2, 0, sectionbyte2.Length);
			int sectionlength     = (sectionbyte2[3] << 24) + (sectionbyte2[2] << 16) + (sectionbyte2[1] << 8) +  sectionbyte2[0];
			// A negative length, or one past the end of the file, reads what the file holds.
			sectionlength         = (int)Math.Max( 0, Math.Min( sectionlength, msStream.Length - msStream.Position ) );

			msStream.Seek( sectionlength, SeekOrigin.Current );			

			byte[] headersection = new byte[sectionlength];
			msStream.Read( headersection, 0, sectionlength );

			// This is the xbe Header. Here is uncompressed !

			
			MemoryStream pp   = new MemoryStream( sectionlength );
			pp.Write( headersection, 0, sectionlength );

			pp.Close();
			msStream.Close();
			msStream = null;
		}

	} // end class
} // end namespace
