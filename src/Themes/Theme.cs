using System;
using System.Collections.Generic;
using System.Windows;

namespace LocalTool.Themes
{
    public abstract class Theme : DependencyObject
    {
        /// <summary>
        /// URIs of the resource dictionaries that DockingManager merges in order, and removes by the
        /// same URIs when the theme changes.
        /// </summary>
        public abstract List<Uri> GetExtensionTheme();
    }
}
