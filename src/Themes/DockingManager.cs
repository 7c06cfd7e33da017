/*
 * Swaps theme resource dictionaries into a control's own Resources whenever its Theme dependency
 * property changes. The static property-changed callback forwards to the virtual instance handler.
 * That handler first strips the old theme's dictionaries and then merges the new theme's. A
 * DictionaryTheme contributes one dictionary, remembered in currentThemeResourceDictionary. Any
 * other Theme contributes one dictionary per URI, and each is found again by its Source when it is
 * removed.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LocalTool.Themes
{
    public class DockingManager : Control
    {
        /// <summary>
        /// The default is null, and every change of value, including to or from null, goes through
        /// OnThemeChanged.
        /// </summary>
        public static readonly DependencyProperty ThemeProperty = DependencyProperty.Register("Theme", typeof(Theme), typeof(DockingManager), new FrameworkPropertyMetadata(null, OnThemeChanged));

        /// <summary>
        /// Holds the exact instance merged for the current DictionaryTheme, so it can be removed by
        /// reference rather than by Source.
        /// </summary>
        public ResourceDictionary currentThemeResourceDictionary;

        [Bindable(true), Description("Gets/sets the Theme to be used for the controls in this framework."), Category("Other")]
        public Theme Theme
        {
            get
            {
                return (Theme)GetValue(ThemeProperty);
            }
            set
            {
                SetValue(ThemeProperty, value);
            }
        }

        private static void OnThemeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DockingManager)d).OnThemeChanged(e);
        }

        /// <summary>
        /// Removes the old theme's resources, then merges the new ones. A DictionaryTheme is
        /// tracked through currentThemeResourceDictionary. Any other theme is removed by finding,
        /// for each of its URIs, the dictionary whose Source equals it.
        /// </summary>
        protected virtual void OnThemeChanged(DependencyPropertyChangedEventArgs e)
        {
            Theme theme = e.OldValue as Theme;
            ResourceDictionary resources = Resources;
            if (theme != null)
            {
                if (theme is DictionaryTheme)
                {
                    if (currentThemeResourceDictionary != null)
                    {
                        resources.MergedDictionaries.Remove(currentThemeResourceDictionary);
                        currentThemeResourceDictionary = null;
                    }
                }
                else
                {
                    foreach (var uri in theme.GetExtensionTheme())
                    {
                        // The match is by Source equality, so a listed URI must equal the one used
                        // when merging. If a URI appears twice, each pass of the loop removes one
                        // copy.
                        ResourceDictionary resourceDictionary = resources.MergedDictionaries.FirstOrDefault(r => r.Source == uri);
                        if (resourceDictionary != null)
                        {
                            resources.MergedDictionaries.Remove(resourceDictionary);
                        }
                    }
                }
            }

            // A null new value ends here, after the old dictionaries are gone, which leaves the
            // control with no theme dictionaries.
            if (!(e.NewValue is Theme))
            {
                return;
            }

            // This test must come before the URI loop, because a DictionaryTheme returns null from
            // GetExtensionTheme.
            if (e.NewValue is DictionaryTheme dictionaryTheme)
            {
                currentThemeResourceDictionary = dictionaryTheme.ThemeResourceDictionary;
                resources.MergedDictionaries.Add(currentThemeResourceDictionary);
                return;
            }

            foreach (var item in (e.NewValue as Theme).GetExtensionTheme())
            {
                resources.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = item
                });
            }
        }
    }
}
