/*
 * Theme backed by a single ResourceDictionary given to the constructor, which DockingManager
 * merges and later removes by reference instead of loading URIs.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace LocalTool.Themes
{
    public abstract class DictionaryTheme : Theme
    {
        public ResourceDictionary ThemeResourceDictionary { get; private set; }

        public DictionaryTheme()
        {
        }

        public DictionaryTheme(ResourceDictionary themeResourceDictionary)
        {
            ThemeResourceDictionary = themeResourceDictionary;
        }

        /// <summary>
        /// DockingManager tests for DictionaryTheme before calling this, so the null returned here
        /// is never iterated.
        /// </summary>
        public override List<Uri> GetExtensionTheme()
        {
            return null;
        }
    }
}
