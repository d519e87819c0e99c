/*
 * Tests FileIconGetter against file-type registrations it writes under HKEY_CLASSES_ROOT. A
 * registered DefaultIcon gives a 32×32 large and a 16×16 small icon. Each fallback case gives the
 * 32×32 generic icon for both sizes, and .exe gets the same whatever the registry says. Dispose
 * runs after every test and deletes the keys, so no registration carries into the next test.
 */
using System;
using System.Drawing;
using Microsoft.Win32;
using TalteVel;
using Xunit;

public class FileIconTests : IDisposable
{
	// Keys that a test writes into Registry.ClassesRoot, removed after it.
	readonly string[] keys = { ".mhxicon", "mhxicon.file", ".exe", "mhxexe.file" };

	static void Register(string extension, string fileType, string defaultIcon)
	{
		// The extension's default value names the file type, whose DefaultIcon default value holds
		// "file,index"; null leaves DefaultIcon out.
		Registry.ClassesRoot.CreateSubKey(extension).SetValue("", fileType);
		RegistryKey type = Registry.ClassesRoot.CreateSubKey(fileType);
		if (defaultIcon != null)
			type.CreateSubKey("DefaultIcon").SetValue("", defaultIcon);
	}

	public void Dispose()
	{
		foreach (string key in keys)
			Registry.ClassesRoot.DeleteSubKeyTree(key, false);
	}

	[Fact]
	public void RegisteredExtensionGetsItsIconInBothSizes()
	{
		// This points DefaultIcon at FileIconGetter's own assembly file, icon index 3.
		Register(".mhxicon", "mhxicon.file", typeof(FileIconGetter).Assembly.Location + ",3");

		Assert.Equal(new Size(32, 32), FileIconGetter.GetLargeIcon("report.mhxicon").Size);
		Assert.Equal(new Size(16, 16), FileIconGetter.GetSmallIcon("report.mhxicon").Size);
	}

	/// <summary>
	/// The generic icon comes from ExtractIcon, in the large size for both. A quoted path gives
	/// ExtractIconEx no file and so no icons.
	/// </summary>
	[Theory]
	[InlineData("README", null)]
	[InlineData("report.mhxnone", null)]
	[InlineData("report.mhxicon", null)]
	[InlineData("report.mhxicon", "some.dll")]
	[InlineData("report.mhxicon", "\"some.dll\",3")]
	public void FallbacksGetTheGenericIcon(string fileName, string defaultIcon)
	{
		Register(".mhxicon", "mhxicon.file", defaultIcon);

		Assert.Equal(new Size(32, 32), FileIconGetter.GetLargeIcon(fileName).Size);
		Assert.Equal(new Size(32, 32), FileIconGetter.GetSmallIcon(fileName).Size);
	}

	[Fact]
	public void ExeGetsTheSystemIconWhateverTheRegistrySays()
	{
		Register(".exe", "mhxexe.file", "some.dll,3");

		Assert.Equal(new Size(32, 32), FileIconGetter.GetLargeIcon("setup.exe").Size);
		Assert.Equal(new Size(32, 32), FileIconGetter.GetSmallIcon("setup.exe").Size);
	}
}
