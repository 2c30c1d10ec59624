using System.Windows;

using Utils;

using Microsoft.Win32;
