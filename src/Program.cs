/*
 * Starts a WPF application on an STA thread and shows MainWindow.
 */
using System;
using System.Windows;

namespace RenlaNix
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            new Application().Run(new MainWindow());
        }
    }
}
