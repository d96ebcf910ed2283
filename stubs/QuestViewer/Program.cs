// Stand-in for QuestViewer, the program the launcher starts: it only shows that it was started.
using System;
using System.Windows;

namespace QuestViewer
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            MessageBox.Show("QuestViewer was started.", "QuestViewer");
        }
    }
}
