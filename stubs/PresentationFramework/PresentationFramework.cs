// Stand-in for WPF's PresentationFramework (System.Windows) under Mono, where WPF does not run:
// only the types that non-UI jobs load. ResourceDictionary lets StaticTouch (a field of that type)
// load; MessageBox.Show writes the CLI help that ConsoleParameters.ShowHelp shows to the console.
using System;

namespace System.Windows
{
    /// <summary>Empty: only its type is needed, for the fields that hold one.</summary>
    public class ResourceDictionary
    {
    }

    /// <summary>The buttons of a message box.</summary>
    public enum MessageBoxButton
    {
        /// <summary>One OK button.</summary>
        OK = 0,
    }

    /// <summary>The button that closed a message box.</summary>
    public enum MessageBoxResult
    {
        /// <summary>No button.</summary>
        None = 0,

        /// <summary>The OK button.</summary>
        OK = 1,
    }

    /// <summary>A message box that writes to the console, as there is no window under Mono.</summary>
    public static class MessageBox
    {
        /// <summary>Writes the caption and the text to standard output; answers OK.</summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Console.Out.WriteLine(caption);
            Console.Out.WriteLine(messageBoxText);
            return MessageBoxResult.OK;
        }
    }
}
