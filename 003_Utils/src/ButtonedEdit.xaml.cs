using System.Windows;

public partial class ButtonedEdit : ResourceDictionary
{
}
