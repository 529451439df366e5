/*
 * Starts the program: App.xaml opens MainWindow and holds the status brushes that the window looks
 * up by key.
 */
using System.Windows;

namespace ClaudeGatewayConfigurator;

public sealed partial class App : Application
{
}
