/*
 * Contract for a WPF view that accepts posted strings and can be disposed.
 */
using System.Windows;

namespace RalreTec
{
    internal interface IHostView
    {
        UIElement View { get; }
        void Post(string s);
        void Dispose();
    }
}
