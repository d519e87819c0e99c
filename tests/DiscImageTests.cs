using System.IO;
using MHXboxLib;
using Xunit;

public class DiscImageTests
{
	[Fact]
	public void InfoCountsTheImageAndReadsItsXbe()
	{
		string game;
		XisoInfoClass info = new XisoInfoClass();
		info.xisofilename = Tree.MakeImage(out game);
		info.xbe = true;
		info.getfileiniso();

		Assert.True(new XisoInfoClass().FileIsAXboxFile(info.xisofilename));
		Assert.Equal(4, info.Nbfiles);
		Assert.Equal(3, info.Nbdir);
		Assert.Equal(5000 + 2048 + 3000, info.totfilesize);
		Assert.Equal("Test Game", info.GameName.TrimEnd('\0'));
		Assert.Equal(7, info.GameRegion);
	}

	[Fact]
	public void OtherFileIsNotAXboxFile()
	{
		string other = Path.Combine(Tree.NewFolder(), "other.bin");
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
		Assert.True(Directory.GetFiles(output, "*", SearchOption.AllDirectories).Length < 4);
	}
}
