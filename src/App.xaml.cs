using Microsoft.UI.Xaml;

namespace PrimeStamp;

public partial class App : Application
{
    /// <summary>
    /// The main window. The page ties its file pickers to this window's handle.
    /// </summary>
    public static Window? MainWindow { get; private set; }

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        MainWindow = new Window
        {
            Title = "PrimeStamp",
            Content = new Views.QrPage()
        };
        MainWindow.Activate();
    }
}
