using System.Windows;

namespace NorriTor;

public partial class App : Application
{
}
