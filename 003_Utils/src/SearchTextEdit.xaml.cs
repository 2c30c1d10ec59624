using System.Windows;

public partial class SearchTextEdit : ResourceDictionary
{
}
