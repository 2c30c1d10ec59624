/*
 * Code page choice: UTF8 holds the Windows code page number 65001, and Default is -1.
 */
namespace Utils
{
    #region Enums
    public enum TextEncodingCodePage
    {
        Default = -1,
        UTF8 = 65001,
    }
    #endregion
}
