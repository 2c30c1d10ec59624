using System.Windows;

public partial class CustomComboBox : ResourceDictionary
{
}
