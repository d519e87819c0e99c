/*
 * Builds a small game tree with Tree and turns it into a disc image with XisoCreateClass. It
 * checks that XisoInfoClass counts the image and reads the xbe title and region, that a non-image
 * is refused, and that extraction returns the same tree. It also checks that Abort, called from
 * the first OnWritingFile report, stops both creation and extraction.
 */
using System;
using System.IO;
using MHXboxLib;
using Xunit;

public class DiscImageTests
{
	/// <summary>
	/// The section length that the xbe's parse reads, 906 bytes after the certificate, may run
	/// past 4 bytes or be negative.
	/// </summary>
	[Theory]
	[InlineData(8)]
	[InlineData(-1)]
	public void InfoCountsTheImageAndReadsItsXbe(int sectionLength)
	{
		string game = Tree.MakeGame(Tree.NewFolder());
		string xbe = Path.Combine(game, "default.xbe");
		byte[] bytes = File.ReadAllBytes(xbe);
		// Tree.Xbe writes the certificate address 0x400 at offset 280 and zeroes 1000 bytes there,
		// so offset 0x400 + 906 lies in that zeroed block; 8 and -1 are written over it.
		BitConverter.GetBytes(sectionLength).CopyTo(bytes, 0x400 + 906);
		File.WriteAllBytes(xbe, bytes);
		new XisoCreateClass().CreateXiso(game + ".iso", game);
		XisoInfoClass info = new XisoInfoClass();
		info.xisofilename = game + ".iso";
		info.xbe = true;
		info.getfileiniso();

		Assert.True(new XisoInfoClass().FileIsAXboxFile(info.xisofilename));
		// The tree holds big.bin, level1.map, empty.txt and default.xbe (4 files) and data,
		// data/maps and empty (3 folders), so the total is 5000 + 2048 + 0 + 3000 bytes.
		Assert.Equal(4, info.Nbfiles);
		Assert.Equal(3, info.Nbdir);
		Assert.Equal(5000 + 2048 + 3000, info.totfilesize);
		Assert.Equal("Test Game", info.GameName.TrimEnd('\0'));
		// Tree.Xbe wrote "Test Game" as UTF-16 at certificate + 12 and 7 at certificate + 160;
		// trailing NULs are trimmed off the title.
		Assert.Equal(7, info.GameRegion);
	}

	[Fact]
	public void OtherFileIsNotAXboxFile()
	{
		string other = Path.Combine(Tree.NewFolder(), "other.bin");
		// The file is 0x20000 (131072) zero bytes; afterwards the same instance's IsAXboxIso must
		// also read false.
		File.WriteAllBytes(other, new byte[0x20000]);
		XisoInfoClass info = new XisoInfoClass();

		Assert.False(info.FileIsAXboxFile(other));
		Assert.False(info.IsAXboxIso);
	}

	[Fact]
	public void ExtractToHddGivesTheTreeBack()
	{
		string game;
		string image = Tree.MakeImage(out game);
		string output = Tree.NewFolder();

		new XisoExtractClass().ExtractIsoToHDD(image, output, "copy");

		Tree.AssertSame(game, Path.Combine(output, "copy"));
	}

	[Fact]
	public void AbortStopsCreate()
	{
		string game = Tree.MakeGame(Tree.NewFolder());
		XisoCreateClass create = new XisoCreateClass();
		int writes = 0;
		create.OnWritingFile = (name, done, total) => { writes++; create.Abort(); };

		create.CreateXiso(game + ".iso", game);

		Assert.True(create.Aborted);
		// Exactly one report means no further write report came after Abort.
		Assert.Equal(1, writes);
	}

	[Fact]
	public void AbortStopsExtract()
	{
		string game;
		string image = Tree.MakeImage(out game);
		string output = Tree.NewFolder();
		XisoExtractClass extract = new XisoExtractClass();
		int writes = 0;
		extract.OnWritingFile = (name, done, total) => { writes++; extract.Abort(); };

		extract.ExtractIsoToHDD(image, output, "copy");

		Assert.True(extract.Aborted);
		Assert.Equal(1, writes);
		// The tree has 4 files, so fewer than 4 on disk shows extraction stopped part way.
		Assert.True(Directory.GetFiles(output, "*", SearchOption.AllDirectories).Length < 4);
	}
}
