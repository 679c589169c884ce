/*
 * Adds Light/Dark theme switching to the playout application at startup. ThemeHandler rebuilds the
 * application's merged resource dictionaries for the chosen theme. It exposes two bool properties
 * that are bound two-way to checkable menu items, so clicking a menu item changes the theme and
 * the change updates both check marks. OnStartup first adds those menu items and then applies the
 * "UIMode" configuration value. Each of the two steps runs inside SafeExecute, so a failure is
 * logged and the other step still runs.
 */
using MvvmFoundation.Wpf;
using System;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Lanrilin.Magma.Playout.Windows;

namespace Lanrilin.Magma.Playout.MagmaPlayout
{
    class PlayoutApplicationLifecycle : ApplicationLifecycle
    {
        /// <summary>
        /// A single instance serves as the binding source for both menu items and as the target of
        /// the configuration-driven selection, so every path shares one selected-theme state.
        /// </summary>
        readonly ThemeHandler _themeHandler = new ThemeHandler();
        
        enum MagmaTheme { Light, Dark }

        /// <summary>
        /// The selected theme starts as Light, the enum's default value. No dictionaries are loaded
        /// by this class until ChangeThemeTo switches to a different theme.
        /// </summary>
        private class ThemeHandler : ObservableObject
        {
            private MagmaTheme _selectedTheme;

            private static readonly Uri backgroundPatternResource = new Uri("/Resources/Background-Pattern.xaml", UriKind.Relative);
            private static readonly Uri IconsResource = new Uri("/Resources/Icons.xaml", UriKind.Relative);
            private static readonly Uri LogoMagmaResource = new Uri("/Resources/Logo-Magma.xaml", UriKind.Relative);
            private static readonly Uri materialDesignThemeResource = new Uri("pack://application:,,,/MaterialDesignThemes.Wpf;component/Themes/MaterialDesignTheme.Defaults.xaml", UriKind.Absolute);
            private static readonly Uri defaultsResource = new Uri("/Resources/MagmaTheme.Defaults.xaml", UriKind.Relative);
            private static readonly Uri lightThemeResource = new Uri("/Resources/MagmaTheme.Light.xaml", UriKind.Relative);
            private static readonly Uri darkThemeResource = new Uri("/Resources/MagmaTheme.Dark.xaml", UriKind.Relative);
            private static readonly Uri lightThemeStylesResource = new Uri("/Resources/MagmaTheme.Light.Styles.xaml", UriKind.Relative);
            private static readonly Uri darkThemeStylesResource = new Uri("/Resources/MagmaTheme.Dark.Styles.xaml", UriKind.Relative);

            private static readonly Color lightPrimaryColor = (Color)ColorConverter.ConvertFromString("#FFF8F8F8");
            private static readonly Color lightSecondaryColor = (Color)ColorConverter.ConvertFromString("#FFF75258");

            private static readonly Color darkPrimaryColor = (Color)ColorConverter.ConvertFromString("#FF4D4D4D");
          
            /// <summary>
            /// Appends to the end of the merged dictionaries. WPF searches merged dictionaries from
            /// last to first, so a key defined in a later dictionary overrides the same key in an
            /// earlier one.
            /// </summary>
            private static void AddResource(Uri resourcePath)
            {
                Application.Current.Resources.MergedDictionaries.Add(
                    new ResourceDictionary { Source = resourcePath });
            }

            /// <summary>
            /// The order matters: the shared resources and Material Design defaults come first,
            /// then the colour theme, then the Magma theme files. The styles file is last, so its
            /// definitions win.
            /// </summary>
            private void LoadLightThemeXamls()
            {
                AddResource(backgroundPatternResource);
                AddResource(IconsResource);
                AddResource(LogoMagmaResource);
                AddResource(materialDesignThemeResource);
                // The custom colour theme is added after the Material Design defaults dictionary
                // so that its brushes override the default ones.
                App.Current.Resources.MergedDictionaries.Add(new MaterialDesignThemes.Wpf.CustomColorTheme
                {
                    BaseTheme = MaterialDesignThemes.Wpf.BaseTheme.Light,
                    PrimaryColor = lightPrimaryColor,
                    SecondaryColor = lightSecondaryColor
                });
                AddResource(lightThemeResource);
                AddResource(defaultsResource);
                AddResource(lightThemeStylesResource);
            }

            private void LoadDarkThemeXamls()
            {
                AddResource(backgroundPatternResource);
                AddResource(IconsResource);
                AddResource(LogoMagmaResource);
                AddResource(materialDesignThemeResource);
                App.Current.Resources.MergedDictionaries.Add(new MaterialDesignThemes.Wpf.CustomColorTheme
                {
                    BaseTheme = MaterialDesignThemes.Wpf.BaseTheme.Dark,
                    PrimaryColor = darkPrimaryColor,
                    SecondaryColor = lightSecondaryColor
                });
                AddResource(darkThemeResource);
                AddResource(defaultsResource);
                AddResource(darkThemeStylesResource);
            }

            /// <summary>
            /// The setters ignore the assigned value, so any set, including unchecking a menu item,
            /// selects that property's theme. If that theme is already active, nothing happens.
            /// </summary>
            public bool LightThemeSelected { get { return _selectedTheme == MagmaTheme.Light; } set { ChangeThemeTo(MagmaTheme.Light); } }
            public bool DarkThemeSelected { get { return _selectedTheme == MagmaTheme.Dark; } set { ChangeThemeTo(MagmaTheme.Dark); } }

            public void ChangeThemeTo(MagmaTheme theme)
            {
                // Re-selecting the current theme returns here without reloading dictionaries,
                // raising notifications or calling ChangeUIMode.
                if (theme == _selectedTheme) return;
                _selectedTheme = theme;
                LoadThemeXamls();
                // Both properties are derived from the one field, so both must be notified; this
                // also re-checks a menu item the user just unchecked.
                RaisePropertyChanged("LightThemeSelected");
                RaisePropertyChanged("DarkThemeSelected");

                // Passes the enum name, either "Light" or "Dark".
                ApplicationContext.ChangeUIMode(theme.ToString());

            }

            private void LoadThemeXamls()
            {
                // Clearing removes every merged dictionary, including any not added by this class,
                // and the chosen theme's full set is then added again from scratch.
                App.Current.Resources.MergedDictionaries.Clear();
                switch (_selectedTheme)
                {
                    case MagmaTheme.Dark:
                        LoadDarkThemeXamls();
                        break;
                    // Light is the only other enum value, so it takes this branch.
                    default:
                        LoadLightThemeXamls();
                        break;
                }
            }
        }

        protected override void OnStartup()
        {
            // Menus are added before the theme is applied from configuration. A failure in either
            // step is logged without skipping the other.
            SafeExecute(AddThemeHandlerMenus);
            SafeExecute(SelectDefaultThemeFromConfig);
        }

        private void SelectDefaultThemeFromConfig()
        {
            // Empty or whitespace values return early and keep the current theme; matching is
            // case-insensitive, so "dark" selects Dark.
            string uiMode = Config.Get("UIMode").Value;
            if (string.IsNullOrWhiteSpace(uiMode))
                return;

            Log?.WriteInfo("UI Mode read from configuration {0}",uiMode);

            if (string.Equals(uiMode, "Light", StringComparison.InvariantCultureIgnoreCase))
            {
                _themeHandler?.ChangeThemeTo(MagmaTheme.Light);
            }
            else if (string.Equals(uiMode, "Dark", StringComparison.InvariantCultureIgnoreCase))
            {
                _themeHandler?.ChangeThemeTo(MagmaTheme.Dark);
            }
            else {
                // Any other value, for example "Blue", is logged and the current theme is kept.
                Log?.WriteWarning("[{0}] UIMode value is invalid. Supported are Light/Dark. Keeping default selection.", nameof(PlayoutApplicationLifecycle),uiMode);
            }
        }

        private void AddThemeHandlerMenus()
        {
            // If the main window is not a MainWindowView, view is null and the next line throws;
            // SafeExecute logs that exception.
            var view = (Application.Current.MainWindow as MainWindowView);
            var viewMenu = view.m_menuView;
            viewMenu.Items.Add(new Separator());

            var lightMenu = new MenuItem { Header = "Light Theme", IsCheckable = true };
            // TwoWay lets a click on the menu item write through the property setter, and
            // PropertyChanged updates the check mark afterwards.
            var lightBinding = new Binding("LightThemeSelected")
            {
                Source = _themeHandler,
                Mode = BindingMode.TwoWay
            };
            BindingOperations.SetBinding(lightMenu, MenuItem.IsCheckedProperty, lightBinding);
            viewMenu.Items.Add(lightMenu);

            var darkMenu = new MenuItem { Header = "Dark Theme", IsCheckable = true };
            var darkBinding = new Binding("DarkThemeSelected")
            {
                Source = _themeHandler,
                Mode = BindingMode.TwoWay
            };
            BindingOperations.SetBinding(darkMenu, MenuItem.IsCheckedProperty, darkBinding);
            viewMenu.Items.Add(darkMenu);
        }

        private void SafeExecute(Action action)
        {
            try
            {
                // A null action is skipped.
                action?.Invoke();
            }
            catch (Exception ex)
            {
                // Logs the full text of the exception and of its inner exception, if there is one,
                // then swallows the exception so startup continues.
                Log?.WriteError("[{0}] Unhandled exception caught: {1}.\n Inner Exception: {2}.", nameof(PlayoutApplicationLifecycle), ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "(no inner exception)");
            }
        }
    }
}
