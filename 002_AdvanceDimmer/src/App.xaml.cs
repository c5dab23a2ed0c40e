using System.Windows;

namespace Advance_Dimmer
{
    public partial class App : Application
    {
    }
}
