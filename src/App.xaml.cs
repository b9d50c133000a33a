using System.Windows;

namespace DriveSpacer;

/// <summary>The application; App.xaml opens the main window and holds the shared resources.</summary>
public partial class App : Application
{
}
