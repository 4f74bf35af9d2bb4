using System.Windows;

namespace MelneTo
{
    public partial class App : Application
    {
    }
}
