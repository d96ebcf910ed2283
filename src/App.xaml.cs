using System.Windows;

namespace QuaneNor
{
    public partial class App : Application
    {
    }
}
