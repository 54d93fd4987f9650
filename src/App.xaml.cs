using System.Windows;

namespace HIFT
{
    public partial class App : Application
    {
    }
}
