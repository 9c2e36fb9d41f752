using System.Windows;

namespace NahimicSettingsExample
{
    public partial class App : Application
    {
    }
}
