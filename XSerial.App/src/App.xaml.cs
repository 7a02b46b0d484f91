using System.Windows;

namespace XSerial.App;

public partial class App : Application
{
}
