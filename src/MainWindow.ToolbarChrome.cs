using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CalneDex;

public partial class MainWindow : Window
{
}
