using System.Windows;

namespace ZenveMex;

public partial class MainWindow : Window
{
}
