using System.Windows;

namespace GatewayProductionTest;

public partial class App : Application
{
}
