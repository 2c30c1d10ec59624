using System.IO;
using Xunit;

namespace Utils.Tests
{
	public class FileTypeTests
	{
		[Fact]
		public void DetectsTypeByExtensionAndSignature()
		{
			var fi = new FilesInfo();
			// With false the extension alone decides, regardless of case.
			Assert.Equal(RC.Ok, fi.GetFileType("C:\\a\\b.PDF", out FileType t, false));
			Assert.Equal(FileType.Pdf, t);
			Assert.Equal("png", fi.GetFileExtensionByType(FileType.Png));

			var path = Path.Combine(Path.GetTempPath(), "looks-like.txt");
			// With true the content decides, overriding the ".txt" extension.
			File.WriteAllBytes(path, new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0 });
			Assert.Equal(RC.Ok, fi.GetFileType(path, out t, true));
			Assert.Equal(FileType.Png, t);
			File.WriteAllBytes(path, new byte[0]);
			Assert.Equal(RC.FileHasZeroLength, fi.GetFileType(path, out _, true));
			File.Delete(path);
			Assert.Equal(RC.FileNotFound, fi.GetFileType(path, out _, true));
			// With no extension and no content check the type cannot be found.
			Assert.NotEqual(RC.Ok, fi.GetFileType("noext", out _, false));
			Assert.True(FilesInfo.IsArchive(FileType.Zip));
			Assert.False(FilesInfo.IsArchive(FileType.Pdf));
		}
	}
}
