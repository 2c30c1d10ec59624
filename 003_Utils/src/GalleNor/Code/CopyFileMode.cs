namespace Utils
{
	public static partial class FSExtensions
	{
		public enum CopyFileMode
		{
			CM_DontOverwrite = 0,
			CM_Overwrite = 1,
			CM_MakeUniqueName = 2,
			failIfOriginalIsNewer = 3,

			Overwrite = CM_Overwrite,
			ReplaceIfExisted = CM_Overwrite,
		}
	}
}
