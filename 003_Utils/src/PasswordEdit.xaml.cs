using System.Windows;

public partial class PasswordEdit : ResourceDictionary
{
}
