using System;
using System.Windows;

namespace Scout
{
    /// <summary>
    /// The main window of ScoutPlus.
    /// </summary>
    public sealed partial class ScoutMainWindow : Window
    {
        /// <summary>
        /// ScoutMainWindow
        /// </summary>
        public ScoutMainWindow()
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
