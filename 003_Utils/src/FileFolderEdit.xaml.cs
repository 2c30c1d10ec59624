using System.Windows;

public partial class FileFolderEdit : ResourceDictionary
{
}
