/*
 * Plain data types describe entries of an xiso image, and a typed list holds them. MHXisoFileEntry
 * nodes form a tree through SubItems, and MHXisoComparer orders entries by Name.
 */
using System;

namespace MHXboxLib
{
	public class MHXisoEntry
	{
		public long	RecordSize;
		public long RNode;
		public long LNode;
		public long EntrySize;
		public long EntrySector;
		public byte FileNameLength;
		public int Attributes;
		public byte[] FileName;
		public string FileNameString;

		public MHXisoEntry()
		{
		}
	}

	public class MHXisoFileEntry
	{
		public string Name;
		public string FullName;
		public long RecordSize;
		public MHXisoFileEntryArray SubItems;
		public long RNode;
		public long LNode;
		public int Attributes;
		public long Size;

		public MHXisoFileEntry()
		{
			// SubItems is created here, so a newly built entry always has an empty child list
			// rather than null.
			SubItems = new MHXisoFileEntryArray();
		}
	}

	/// <summary>
	/// A comparer to compare fileEntry objects
	/// </summary>
	internal class MHXisoComparer : System.Collections.IComparer
	{
		/// <summary>
		/// Compares two objects
		/// </summary>
		public int Compare (object x, object y)
		{
			// Culture-aware, case-sensitive name comparison. Any argument that is not an
			// MHXisoFileEntry throws on the cast.
			return string.Compare( ((MHXisoFileEntry)x).Name,((MHXisoFileEntry)y).Name );
		}
	}


	public class MHXisoFileEntryArray : System.Collections.CollectionBase
	{
		public MHXisoFileEntryArray() {}

		public int Add(MHXisoFileEntry value) 
		{
			return InnerList.Add(value); 
		}

		public MHXisoFileEntry this[int index]
		{
			get 
			{ 
				return (MHXisoFileEntry)InnerList[index]; 
			}
			set
			{
				InnerList[index] = value; 
			}
		}

		public void Sort(System.Collections.IComparer comparer)
		{
			 // Sorts in place using the given comparer, such as MHXisoComparer.
			 InnerList.Sort(comparer);
		}

	}

}
