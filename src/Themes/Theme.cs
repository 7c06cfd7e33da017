using System;
using System.Collections.Generic;
using System.Windows;

namespace LocalTool.Themes
{
    public abstract class Theme : DependencyObject
    {
        /// <summary>
        /// URIs of the resource dictionaries that DockingManager merges in order. The first URI is
        /// also used to find the dictionary to remove when the theme changes.
        /// </summary>
        public abstract List<Uri> GetExtensionTheme();
    }
}
