/*
 * Ensures a directory exists with no files in it: creates it when missing, otherwise deletes its
 * top-level files but leaves subdirectories in place.
 */
using System.IO;

namespace VALTELIN.Common.Extensions
{
	public static class DirectoryExtension
	{
		public static void CreateOrClearDirectory(this string @this)
		{
			if (!Directory.Exists(@this))
			{
				Directory.CreateDirectory(@this);
				return;
			}

			foreach (var deletedFile in Directory.EnumerateFiles(@this))
				File.Delete(deletedFile);
		}
	}
}
