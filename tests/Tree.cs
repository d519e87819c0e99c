using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// Extraction to the disc changes the process's current folder: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Folders and files that the tests make, and the check that two trees hold the same.
/// </summary>
static class Tree
{
	public static string NewFolder()
	{
		string path = Path.Combine(Path.GetTempPath(), "mhxbox-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(path);
		return path;
	}

	/// <summary>
	/// parent/name: "data" with files and a subfolder, then "default.xbe" after it, an empty
	/// folder and an empty file.
	/// </summary>
	public static string MakeGame(string parent, string name = "game")
	{
		string game = Path.Combine(parent, name);
		Directory.CreateDirectory(Path.Combine(game, "data", "maps"));
		Directory.CreateDirectory(Path.Combine(game, "empty"));
		File.WriteAllBytes(Path.Combine(game, "data", "big.bin"), Bytes(5000, 1));
		File.WriteAllBytes(Path.Combine(game, "data", "maps", "level1.map"), Bytes(2048, 2));
		File.WriteAllBytes(Path.Combine(game, "empty.txt"), new byte[0]);
		File.WriteAllBytes(Path.Combine(game, "default.xbe"), Xbe("Test Game", 7));
		return game;
	}

	/// <summary>
	/// A disc image of a new game folder, built by XisoCreateClass.
	/// </summary>
	public static string MakeImage(out string game)
	{
		game = MakeGame(NewFolder());
		new MHXboxLib.XisoCreateClass().CreateXiso(game + ".iso", game);
		return game + ".iso";
	}

	public static byte[] Bytes(int length, int seed)
	{
		byte[] bytes = new byte[length];
		new Random(seed).NextBytes(bytes);
		return bytes;
	}

	/// <summary>
	/// The certificate's address at 280, its UTF-16 title 12 bytes in, its region 160 bytes in.
	/// </summary>
	static byte[] Xbe(string title, int region)
	{
		byte[] xbe = Bytes(3000, 3);
		Array.Clear(xbe, 0x400, 1000);
		BitConverter.GetBytes(0x400).CopyTo(xbe, 280);
		Encoding.Unicode.GetBytes(title).CopyTo(xbe, 0x400 + 12);
		BitConverter.GetBytes(region).CopyTo(xbe, 0x400 + 160);
		return xbe;
	}

	public static void AssertSame(string expected, string actual)
	{
		Assert.Equal(Entries(expected), Entries(actual));
		foreach (string file in Directory.GetFiles(expected, "*", SearchOption.AllDirectories))
			Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(actual + file.Substring(expected.Length)));
	}

	public static string[] Entries(string root)
	{
		return Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories)
			.Select(entry => entry.Substring(root.Length)).OrderBy(entry => entry, StringComparer.Ordinal).ToArray();
	}
}
