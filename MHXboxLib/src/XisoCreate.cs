/*
 * Builds a sector-based disc image from a folder on disk. CreateXiso reads the folder into a
 * sorted tree of MHXisoFileEntry items, writes a one-sector header at 0x10000, and hands the tree
 * to ProcessItems, which recurses once per folder. For each folder it reserves 0xFF-filled sectors
 * for a table of directory records. It then appends each child's data (file bytes, or a
 * subfolder's table and contents) at the end of the stream and seeks back to write that child's
 * record into the table. GetDirectorySize and the first loop of ProcessItems lay records out by
 * the same rules, so table sizes and record offsets agree.
 */
using System;
using System.Text;
using System.IO;

namespace MHXboxLib
{
    public class XisoCreateClass
    {
        private const string HEADERDATA = "MICROSOFT*XBOX*MEDIA"; /* Header Data */
        private const int HEADERSIZE = 20; /* Headersize */
        private const int HEADEROFF = 0x10000; /* 65536 */
        private const int BUFFERSIZE = 0x40000; /* 262144 buffer size */
        /// <summary>
        /// Sector where the root directory table starts; 264 * 2048 = 540672 is the byte offset
        /// WriteHeader seeks to.
        /// </summary>
        private const long ROOTSECTOR = 264; /* Root Sector */

        public StartProcessWritingFile OnStartWritingFile;
        public WritingFile OnWritingFile;
        public StartProcessOfItem OnStartProcessItem;

        /// <summary>
        /// Filled by GetTotalNumberOfFiles only when OnStartProcessItem is set; their sum is the
        /// total passed to that delegate.
        /// </summary>
        private int nrOfFiles = 0;
        private int nrOfDirectories = 0;
        /// <summary>
        /// Running item counter reported to OnStartProcessItem; CreateXiso sets it to 0 before
        /// ProcessItems, which adds one per entry before each report.
        /// </summary>
        private int currentItemNr = 1;

        protected FileStream xisofs;
        protected StreamWriter xisoWriter;

        /// <summary>
        /// Root-level entries of the tree built by CreateItemsArray; each directory entry holds its
        /// children in SubItems.
        /// </summary>
        MHXisoFileEntryArray items;

        /// <summary>
        /// Set by Abort and otherwise only read; nothing in this class clears it, so once set,
        /// ProcessItems returns at once on later runs as well.
        /// </summary>
        private bool bAbort = false;

        public XisoCreateClass()
        {

        }

        public void Abort()
        {
            bAbort = true;
        }

        public bool Aborted
        {
            get { return bAbort; }
        }

        /// <summary>
        /// Start of the sector after the one holding offset, even when offset is already aligned:
        /// 17 gives 2048, and 2048 gives 4096.
        /// </summary>
        protected long NextSector(long offset)
        {
            return ((offset / 2048) * 2048) + 2048;
        }

        /// <summary>
        /// Remainder of truncating division, the same as % for the non-negative values used here:
        /// Mod(2061, 2048) = 13.
        /// </summary>
        protected long Mod(long first, long second)
        {
            return first - (second * (first / second));
        }

        /// <summary>
        /// Number of 2048-byte sectors needed for Offset bytes, rounded up: 2049 gives 2, 4096
        /// gives 2, and 0 gives 0, so empty entries take no sectors.
        /// </summary>
        protected long OffsetToSector(
            long Offset)
        {
            if (Mod(Offset, 2048) != 0)
            {
                return (Offset / 2048) + 1;
            }
            else
            {
                return Offset / 2048;
            }
        }

        /// <summary>
        /// Bytes the record table of directory takes. Each record is 14 fixed bytes plus the name,
        /// padded to a multiple of 4, and no record may cross a sector boundary. E.g. a 3-char name
        /// at size 0 gives 17, padded to 20; at size 2040 a 24-byte record does not fit the 8 bytes
        /// left, so size first jumps to 2048. This must match the first loop of ProcessItems, which
        /// places records inside the space reserved from this size.
        /// </summary>
        protected long GetDirectorySize(MHXisoFileEntryArray directory)
        {
            long size = 0;
            long length;

            for (int i = 0; i < directory.Count; i++)
            {
                MHXisoFileEntry item = directory[i];
                string name = item.Name;
                length = 14 + name.Length;

                if ((2048 - Mod(size, 2048)) < length)
                {
                    size = NextSector(size);
                }
                size = size + length;

                if (Mod(size, 4) != 0)
                {
                    size = size + (4 - Mod(size, 4));
                }

                if (i != (directory.Count - 1))
                {
                    length = 14 + directory[i + 1].Name.Length;
                    if ((2048 - Mod(size, 2048)) < length)
                    {
                        size = NextSector(size);
                    }
                }
            }

            return size;
        }

        /// <summary>
        /// Fills currentItems recursively: each subfolder becomes an entry with Size 0 whose
        /// SubItems are filled at once, files carry their length, and each level is sorted by
        /// MHXisoComparer only after all its entries are in.
        /// </summary>
        protected void CreateItemsArray(DirectoryInfo directory, MHXisoFileEntryArray currentItems)
        {
            foreach (DirectoryInfo d in directory.GetDirectories())
            {
                MHXisoFileEntry item = new MHXisoFileEntry();

                item.Attributes = (int)d.Attributes;
                item.FullName = d.FullName;
                item.Name = d.Name;
                item.Size = 0;

                currentItems.Add(item);

                CreateItemsArray(d, item.SubItems);
            }

            foreach (FileInfo f in directory.GetFiles())
            {
                MHXisoFileEntry item = new MHXisoFileEntry();

                item.FullName = f.FullName;
                item.Name = f.Name;
                item.Attributes = (int)f.Attributes;
                item.Size = f.Length;

                currentItems.Add(item);
            }

            // Must be sorted
            currentItems.Sort(new MHXisoComparer());
        }

        /// <summary>
        /// Writes one 2048-byte header sector at 0x10000: the 20-byte marker, the root sector as 4
        /// bytes, the first 4 bytes of rootDirectorySize, an 8-byte file time of now, 1992 zero
        /// bytes and the marker again (20+4+4+8+1992+20 = 2048). It then seeks to 540672 = 264 *
        /// 2048 and returns 264 as the first data sector.
        /// </summary>
        protected int WriteHeader(long rootDirectorySize)
        {
            // xisoWriter wraps xisofs, so seeking its BaseStream moves xisofs too.
            xisoWriter.BaseStream.Seek(HEADEROFF, SeekOrigin.Begin);
            byte[] dataData = Encoding.ASCII.GetBytes(HEADERDATA);
            xisofs.Write(dataData, 0, dataData.Length);

            byte[] rootData = BitConverter.GetBytes((int)ROOTSECTOR);
            xisofs.Write(rootData, 0, 4);

            xisofs.Write(BitConverter.GetBytes(rootDirectorySize), 0, 4);

            byte[] timeData = BitConverter.GetBytes(DateTime.Now.ToFileTime());
            xisofs.Write(timeData, 0, timeData.Length);

            // Write out the 1992 unused bytes
            dataData = new byte[1992];
            xisofs.Write(dataData, 0, 1992);

            dataData = Encoding.ASCII.GetBytes(HEADERDATA);
            xisofs.Write(dataData, 0, dataData.Length);

            // Seek to 540672
            xisofs.Seek(540672, SeekOrigin.Begin);

            return (int)ROOTSECTOR;
        }

        protected bool ItemIsDirectory(MHXisoFileEntry itemToTest)
        {
            // 0x10 is the Directory flag of System.IO.FileAttributes, kept by the int cast in
            // CreateItemsArray.
            if ((itemToTest.Attributes & 0x10) == 0x10)
            {
                // This is a directory
                return true;
            }
            else
            {
                // This is a file
                return false;
            }
        }

        /// <summary>
        /// Appends zero bytes from the current position up to position; callers pass
        /// NextSector(...) to round the stream up to a sector boundary.
        /// </summary>
        private void SetEndOfFile(long position)
        {
            byte[] dataData = new byte[position - xisofs.Position];
            xisofs.Write(dataData, 0, dataData.Length);
        }

        /// <summary>
        /// Writes one folder level at the current stream position: its record table, then every
        /// entry's data. The first loop sets each item's RecordSize and RNode; the second appends
        /// data at the stream end and writes each record back into the table.
        /// </summary>
        protected void ProcessItems(MHXisoFileEntryArray directoryList, long nextAvailableSector)
        {
            if (bAbort)
                return;

            if (directoryList.Count == 0)
                return;

            long directoryRecordSectorOffset = 0;
            long length;
            byte[] dirTo;

            for (int i = 0; i < directoryList.Count; i++)
            {
                MHXisoFileEntry item = directoryList[i];
                string name = item.Name;

                length = 14 + name.Length;
                // Same layout rules as GetDirectorySize, with the padded length also kept as
                // RecordSize. E.g. a 5-char name: length 19, offset 0 to 19, padded by 1,
                // RecordSize 20.
                if ((2048 - Mod(directoryRecordSectorOffset, 2048)) < length)
                {
                    directoryRecordSectorOffset = NextSector(directoryRecordSectorOffset);
                }
                directoryRecordSectorOffset = directoryRecordSectorOffset + length;

                if (Mod(directoryRecordSectorOffset, 4) != 0)
                {
                    item.RecordSize = length + (4 - Mod(directoryRecordSectorOffset, 4));
                    directoryRecordSectorOffset = directoryRecordSectorOffset + (4 - Mod(directoryRecordSectorOffset, 4));
                }
                else
                {
                    item.RecordSize = length;
                }

                if (i != (directoryList.Count - 1))
                {
                    length = 14 + directoryList[i + 1].Name.Length;
                    if ((2048 - Mod(directoryRecordSectorOffset, 2048)) < length)
                    {
                        directoryRecordSectorOffset = NextSector(directoryRecordSectorOffset);
                    }
                }

                // RNode is the offset of the next sibling's record in 4-byte units, taken after
                // any jump to the next sector; the last record gets 0. E.g. two 20-byte records:
                // the first gets RNode 20 / 4 = 5.
                if (i == (directoryList.Count - 1))
                {
                    item.RNode = 0;
                }
                else
                {
                    item.RNode = directoryRecordSectorOffset / 4;
                }
            }

            // Remember this seek position;
            long OffsetDirEntry = xisofs.Position;

            // Next free sector is...
            long SectorsReservedForDir = OffsetToSector(GetDirectorySize(directoryList));
            nextAvailableSector = nextAvailableSector + SectorsReservedForDir;

            // Write the reserved sectors out as 0xFF.
            dirTo = new byte[SectorsReservedForDir * 2048];
            // The padding bytes between records and the tail of the last table sector keep this
            // 0xFF, since records are later written over it.
            for (int i = 0; i < (SectorsReservedForDir * 2048); i++)
            {
                dirTo[i] = 0xFF;
            }
            xisofs.Write(dirTo, 0, (int)(SectorsReservedForDir * 2048));
            xisofs.Seek(nextAvailableSector * 2048, SeekOrigin.Begin);

            MHXisoEntry xiso = new MHXisoEntry();

            for (int i = 0; i < directoryList.Count; i++)
            {
                MHXisoFileEntry item = directoryList[i];
                // An item's data starts where the stream ends, after all that its elder siblings
                // and their subfolders wrote.
                nextAvailableSector = xisofs.Position / 2048;

                xiso.LNode = 0;
                xiso.RNode = item.RNode;

                // Empty directories get sector 0 and size 0; a non-empty one points at the sector
                // where its own table will start, which is where ProcessItems for its SubItems
                // begins writing.
                if (ItemIsDirectory(item))
                {
                    if (item.SubItems.Count != 0)
                    {
                        xiso.EntrySize = GetDirectorySize(item.SubItems);
                        xiso.EntrySector = nextAvailableSector;
                    }
                    else
                    {
                        xiso.EntrySize = 0;
                        xiso.EntrySector = 0;
                    }
                }
                else
                {
                    xiso.EntrySize = item.Size;
                    xiso.EntrySector = nextAvailableSector;
                }

                nextAvailableSector = nextAvailableSector + OffsetToSector(xiso.EntrySize);

                // Convert.ToByte throws OverflowException for names longer than 255 characters.
                xiso.FileNameLength = Convert.ToByte(item.Name.Length);
                xiso.Attributes = item.Attributes;
                xiso.FileName = Encoding.ASCII.GetBytes(item.Name);

                Console.WriteLine("OffsetDirEntry: " + OffsetDirEntry.ToString());
                Console.WriteLine("MHXisoEntry.FileName: " + item.Name);

                // Update item count
                currentItemNr++;
                if (OnStartProcessItem != null)
                    OnStartProcessItem(currentItemNr, nrOfFiles + nrOfDirectories);

                if (ItemIsDirectory(item))
                {
                    ProcessItems(item.SubItems, nextAvailableSector);
                }
                else
                {
                    byte[] buffer;
                    int br;

                    buffer = new byte[65535];

                    FileStream fs = new FileStream(item.FullName, FileMode.Open, FileAccess.Read);

                    if (OnStartWritingFile != null)
                        OnStartWritingFile(item.Name);

                    // Copies in chunks of up to 65535 bytes, checking bAbort before each read and
                    // reporting progress after each write; on abort the source is closed and this
                    // level returns without writing the current record.
                    while (fs.Position < fs.Length)
                    {
                        // Check if user cancelled - not thread safe!
                        if (bAbort)
                        {
                            fs.Close();
                            return;
                        }

                        br = fs.Read(buffer, 0, buffer.Length);

                        xisofs.Write(buffer, 0, br);

                        if (OnWritingFile != null)
                            OnWritingFile(item.Name, fs.Position, fs.Length);
                    }

                    fs.Close();

                    // Zero-fills to the end of the sector so the next entry's data starts on a
                    // sector boundary, as its EntrySector is taken from Position / 2048.
                    if (Mod(xisofs.Position, 2048) != 0)
                    {
                        SetEndOfFile(NextSector(xisofs.Position));
                    }
                }

                // If the end of the stream leaves less room in its sector than this record needs,
                // zero-fill to the next sector.
                if ((2048 - Mod(xisofs.Position, 2048)) < item.RecordSize)
                {
                    SetEndOfFile(NextSector(xisofs.Position));
                }

                //////////////////////////////
                // Save position of file data
                //////////////////////////////
                xisofs.Seek(OffsetDirEntry, SeekOrigin.Begin);

                // Mirrors the sector jump of the first loop, so the record lands where the RNode
                // of the record before it points.
                if ((2048 - Mod(xisofs.Position, 2048)) < item.RecordSize)
                {
                    xisofs.Seek(NextSector(xisofs.Position), SeekOrigin.Begin);
                }

                Console.WriteLine("Writing at : " + xisofs.Position.ToString());
                long OffsetFileData = xisofs.Position;

                // Here we write the Node
                dirTo = BitConverter.GetBytes(xiso.LNode);
                // Record fields: 2 bytes LNode, 2 bytes RNode, 4 bytes sector, 4 bytes size, 1
                // byte attributes, 1 byte name length, then the name; these are the 14 fixed bytes
                // counted in every layout step. Each field takes the first bytes of the
                // BitConverter output.
                xisofs.Write(dirTo, 0, 2);
                Console.WriteLine("LNode: " + xiso.LNode.ToString());

                dirTo = BitConverter.GetBytes(xiso.RNode);
                xisofs.Write(dirTo, 0, 2);
                Console.WriteLine("RNode: " + xiso.RNode.ToString());

                // Here we write the Sector
                dirTo = BitConverter.GetBytes(xiso.EntrySector);
                xisofs.Write(dirTo, 0, 4);
                Console.WriteLine("EntrySector: " + xiso.EntrySector.ToString());

                // Here we write file size
                dirTo = BitConverter.GetBytes(xiso.EntrySize);
                xisofs.Write(dirTo, 0, 4);
                Console.WriteLine("EntrySize: " + xiso.EntrySize.ToString());

                // Here we write Attributes
                dirTo = BitConverter.GetBytes((short)xiso.Attributes);
                // Only the first byte of the attributes is kept, which holds the 0x10 directory
                // flag.
                xisofs.Write(dirTo, 0, 1);
                Console.WriteLine("Attributes: " + xiso.Attributes.ToString());

                // Here we write the length of the filename
                dirTo = BitConverter.GetBytes((short)xiso.FileNameLength);
                xisofs.Write(dirTo, 0, 1);
                Console.WriteLine("FileNameLength: " + xiso.FileNameLength.ToString());

                // Write the filename
                xisofs.Write(xiso.FileName, 0, xiso.FileName.Length);
                Console.WriteLine("FileName: " + Encoding.ASCII.GetString(xiso.FileName, 0, xiso.FileName.Length));
                Console.WriteLine("Position: " + xisofs.Position.ToString());

                // Bytes this record actually wrote: 14 plus the name length.
                long NumBytesJustToPad = xisofs.Position - OffsetFileData;

                // Set the offset to the starting offset plus the RecordSize + a relative value.
                OffsetDirEntry = xisofs.Position + (item.RecordSize - NumBytesJustToPad);
                Console.WriteLine("OffsetDirEntry: " + OffsetDirEntry.ToString());

                Console.WriteLine("");

                // Back to the end of the stream so the next sibling's data is appended after
                // everything written so far.
                xisofs.Seek(0, SeekOrigin.End);
            }
            // Rounds the whole level up to a full sector once all entries are written.
            if (Mod(xisofs.Position, 2048) != 0)
            {
                SetEndOfFile(NextSector(xisofs.Position));
            }
        }

        /// <summary>
        /// Walks the tree, counting entries with children as directories and recursing into them,
        /// and every other entry as a file; results add to the ref counters.
        /// </summary>
        protected void GetTotalNumberOfFiles(MHXisoFileEntryArray items, ref int nrOfFiles, ref int nrOfDirectories)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].SubItems.Count > 0)
                {
                    // Its a directory
                    nrOfDirectories = nrOfDirectories + 1;
                    GetTotalNumberOfFiles(items[i].SubItems, ref nrOfFiles, ref nrOfDirectories);
                }
                else
                {
                    // Its a file
                    nrOfFiles = nrOfFiles + 1;
                }
            }
        }

        /// <summary>
        /// Creates or overwrites outputFileName with an image of the folder at path. Order matters:
        /// the tree must exist before the root table size is known, the header needs that size, and
        /// ProcessItems must start at sector 264, where the header's root sector points. The
        /// finally block closes the streams even when a step throws.
        /// </summary>
        public void CreateXiso(string outputFileName, string path)
        {
            items = new MHXisoFileEntryArray();
            nrOfFiles = 0;
            nrOfDirectories = 0;

            // outpout stream an writer
            xisofs = new FileStream(outputFileName, FileMode.Create, FileAccess.Write);
            xisoWriter = new StreamWriter(xisofs);

            try
            {
                CreateItemsArray(new DirectoryInfo(path), items);

                if (OnStartProcessItem != null)
                {
                    // Calc number of items
                    GetTotalNumberOfFiles(items, ref nrOfFiles, ref nrOfDirectories);

                    OnStartProcessItem(1, nrOfFiles + nrOfDirectories);
                }

                long rootDirSize = GetDirectorySize(items);

                // Write header, returns start sector of data.
                long currentSector = WriteHeader(rootDirSize);

                // Seek to start of data.
                xisofs.Seek(currentSector * 2048, SeekOrigin.Begin);

                // Reset so ProcessItems' per-entry increments report from 1 up to the total.
                currentItemNr = 0;
                ProcessItems(items, currentSector);
            }
            finally
            {
                // Write end of stuff...
                xisoWriter.Flush();
                xisoWriter.Close();
                xisofs.Close();
            }
        }
    }
}
