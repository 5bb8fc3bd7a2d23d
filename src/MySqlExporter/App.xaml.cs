using System.Windows;
using System.Windows.Threading;

namespace MySqlExporter;

public partial class App : Application
{
}
