using System.Windows;

public partial class IconButton : ResourceDictionary
{
}
