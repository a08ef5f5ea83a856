/*
 * Attaches hidden effects to the main window. A key sequence or Ctrl+K fills the window with
 * falling icons and a pulsing message. Three quick clicks on the sidebar brand panel spin the
 * window content. A run of navigation clicks asks about a turbo mode, and on April 1 a message
 * repeats. Progress for each trigger sits in static fields without locking. Initialize must be
 * called before the window's Loaded event for the logo hook to attach. TrackNavigation and
 * CheckSpecialDates are called separately.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CalreZo.Services;

namespace CalreZo.Helpers
{
    /// <summary>
    /// Gestionnaire des easter eggs de l'application
    /// </summary>
    public static class EasterEggManager
    {
        /// <summary>
        /// Letters matched so far toward KONAMI_SEQUENCE; cleared on a wrong key, after a pause
        /// over two seconds, or on completion.
        /// </summary>
        private static string konamiCode = "";
        /// <summary>
        /// Time of the previous key press, compared with the current time for the two-second
        /// timeout.
        /// </summary>
        private static DateTime lastKeyPress = DateTime.Now;
        /// <summary>
        /// One letter per key: U, D, L, R for the arrow keys, then B and A, giving a ten-key
        /// sequence.
        /// </summary>
        private static readonly string KONAMI_SEQUENCE = "UUDDLRLRBA";

        /// <summary>
        /// Consecutive clicks on the brand panel, each within one second of the previous one.
        /// </summary>
        private static int clickCount = 0;
        private static DateTime lastClickTime = DateTime.Now;

        /// <summary>
        /// Trailing navigation letters, trimmed so they never grow longer than SECRET_NAV.
        /// </summary>
        private static string navSequence = "";
        private static readonly string SECRET_NAV = "DTSHR";

        /// <summary>
        /// Initialise le gestionnaire d'easter eggs
        /// </summary>
        public static void Initialize(Window mainWindow)
        {
            // PreviewKeyDown tunnels, so the handler sees keys before focused controls do. It
            // never sets Handled, so typing still reaches those controls.
            mainWindow.PreviewKeyDown += OnKonamiKeyPress;

            // Configurer l'easter egg du logo si disponible
            if (mainWindow is MainWindow mw)
            {
                // The logo hook walks MainWindow's own layout, so any other window type gets only
                // the keyboard trigger.
                SetupLogoEasterEgg(mw);
            }
        }

        /// <summary>
        /// Gère les touches du Konami Code + Ctrl+K pour debug
        /// </summary>
        private static void OnKonamiKeyPress(object sender, KeyEventArgs e)
        {
            // Ctrl+K pour debug direct
            if (e.Key == Key.K && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Returns before the timeout and sequence logic run, so Ctrl+K leaves any partial
                // progress in konamiCode untouched.
                Logger.Log("[EASTER_EGG] Mode debug : activation directe du Konami Code!");
                if (sender is Window w)
                    ActivateKonamiEasterEgg(w);
                return;
            }

            // For example, Up followed by another Up three seconds later restarts the sequence
            // with the second Up alone.
            if ((DateTime.Now - lastKeyPress).TotalSeconds > 2)
            {
                konamiCode = ""; // Reset si trop lent
            }

            lastKeyPress = DateTime.Now;

            // Ajouter la touche au code
            string key = e.Key switch
            {
                Key.Up => "U",
                Key.Down => "D",
                Key.Left => "L",
                Key.Right => "R",
                Key.B => "B",
                Key.A => "A",
                _ => ""
            };

            // Any other key, including Shift or Ctrl pressed alone, clears all progress.
            if (string.IsNullOrEmpty(key))
            {
                konamiCode = ""; // Reset si touche invalide
                return;
            }

            konamiCode += key;

            // Vérifier si le code est complet
            if (konamiCode == KONAMI_SEQUENCE)
            {
                if (sender is Window w)
                    ActivateKonamiEasterEgg(w);
                konamiCode = ""; // Reset après activation
            }
            else if (!KONAMI_SEQUENCE.StartsWith(konamiCode))
            {
                // A wrong key drops the whole prefix rather than restarting with that key. Up, Up,
                // Up gives "UUU", which is not a prefix, so it clears, and the third Up is lost.
                konamiCode = ""; // Reset si séquence incorrecte
            }
        }

        /// <summary>
        /// Active l'easter egg Konami Code - Pluie de sauvegardes
        /// </summary>
        private static void ActivateKonamiEasterEgg(Window window)
        {
            // Black at alpha 200 of 255 dims the window while letting it show through.
            var overlay = new Grid
            {
                Background = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0))
            };

            var canvas = new Canvas();
            overlay.Children.Add(canvas);

            // If the window content is not a Grid, nothing is shown and no timers start.
            if (window.Content is Grid mainGrid)
            {
                // Remplir toute la grille (toutes les colonnes et lignes) pour couvrir la sidebar
                int colCount = Math.Max(1, mainGrid.ColumnDefinitions.Count);
                int rowCount = Math.Max(1, mainGrid.RowDefinitions.Count);
                // Spanning every column and row, with a high Z-index, puts the overlay over the
                // sidebar and above siblings that have lower Z-indexes.
                if (colCount > 1) Grid.SetColumnSpan(overlay, colCount);
                if (rowCount > 1) Grid.SetRowSpan(overlay, rowCount);
                Panel.SetZIndex(overlay, 9999); // Forcer l'overlay au premier plan
                mainGrid.Children.Add(overlay);

                // One icon per 100 ms tick. Fifty drops take about five seconds, and the 51st tick
                // stops the timer and shows the message. Each activation builds its own overlay
                // and timers, so repeated triggers stack.
                var timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(100)
                };

                var random = new Random();
                int dropCount = 0;

                timer.Tick += (s, e) =>
                {
                    if (dropCount < 50)
                    {
                        CreateFallingBackup(canvas, random);
                        dropCount++;
                    }
                    else
                    {
                        timer.Stop();
                        ShowSecretMessage(canvas);
                    }
                };

                timer.Start();

                // Removes the overlay ten seconds after activation regardless of progress, which
                // also takes away icons still falling and the message, shown about five seconds
                // earlier.
                var closeTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(10)
                };

                closeTimer.Tick += (s, e) =>
                {
                    closeTimer.Stop();
                    mainGrid.Children.Remove(overlay);
                };

                closeTimer.Start();
            }
        }

        /// <summary>
        /// Font size is 20 to 39 because Random.Next excludes its upper bound. Opacity ranges from
        /// 0.2 up to just under 1.0, and the fall lasts 3 to 7 whole seconds.
        /// </summary>
        private static void CreateFallingBackup(Canvas canvas, Random random)
        {
            var text = new TextBlock
            {
                Text = "💾",
                FontSize = random.Next(20, 40),
                Foreground = new SolidColorBrush(Color.FromRgb(0, 255, 0)),
                Opacity = random.NextDouble() * 0.8 + 0.2
            };

            // X runs from 0 to width minus one. On a zero-width canvas, Next(0, 0) returns 0, so
            // the icon sits at the left edge.
            Canvas.SetLeft(text, random.Next(0, (int)canvas.ActualWidth));
            Canvas.SetTop(text, -50);

            canvas.Children.Add(text);

            // Starting 50 px above the top and ending 50 px below the bottom lets each icon enter
            // and leave off-screen.
            var animation = new DoubleAnimation
            {
                From = -50,
                To = canvas.ActualHeight + 50,
                Duration = TimeSpan.FromSeconds(random.Next(3, 8)),
                AutoReverse = false
            };

            // Removing each icon when its fall finishes keeps the canvas from accumulating
            // children.
            animation.Completed += (s, e) => canvas.Children.Remove(text);
            text.BeginAnimation(Canvas.TopProperty, animation);
        }

        private static void ShowSecretMessage(Canvas canvas)
        {
            var message = new TextBlock
            {
                Text = Loc.T("Egg_Konami"),
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Colors.Lime),
                TextAlignment = TextAlignment.Center,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Lime,
                    BlurRadius = 20,
                    ShadowDepth = 0
                }
            };

            // Offsets are fixed at 200 and 50 px instead of the measured text size, so the text is
            // centered only when it is about 400 by 100 px.
            Canvas.SetLeft(message, canvas.ActualWidth / 2 - 200);
            Canvas.SetTop(message, canvas.ActualHeight / 2 - 50);
            canvas.Children.Add(message);

            var scaleTransform = new ScaleTransform(1, 1);
            message.RenderTransform = scaleTransform;
            message.RenderTransformOrigin = new Point(0.5, 0.5);

            // One animation object drives both axes so they scale together. It grows from 0.8 to
            // 1.2 in half a second, shrinks back, and repeats until the overlay is removed.
            var scaleAnimation = new DoubleAnimation
            {
                From = 0.8,
                To = 1.2,
                Duration = TimeSpan.FromSeconds(0.5),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };

            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        }

        /// <summary>
        /// Configure l'easter egg du triple clic sur le logo
        /// </summary>
        private static void SetupLogoEasterEgg(MainWindow window)
        {
            // Runs on Loaded so the visual tree exists. It expects MainFrame's parent Grid to hold
            // a Border first, containing a Grid whose first child is a StackPanel. Any other shape
            // attaches nothing, silently.
            window.Loaded += (s, e) =>
            {
                // Essayer de trouver le logo dans la sidebar
                if (window.FindName("MainFrame") is Frame frame)
                {
                    var grid = frame.Parent as Grid;
                    if (grid != null && grid.Children.Count > 0)
                    {
                        if (grid.Children[0] is Border border && border.Child is Grid sidebarGrid)
                        {
                            if (sidebarGrid.Children.Count > 0 && sidebarGrid.Children[0] is StackPanel brandPanel)
                            {
                                brandPanel.MouseLeftButtonDown += OnLogoClick;
                                brandPanel.Cursor = Cursors.Hand;
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Gère le triple clic sur le logo
        /// </summary>
        private static void OnLogoClick(object sender, MouseButtonEventArgs e)
        {
            // The gap is measured from the previous click. Clicks at 0, 0.6 and 1.2 s fire the
            // effect, while a click 1.5 s after the last one restarts the count at one.
            if ((DateTime.Now - lastClickTime).TotalMilliseconds > 1000)
            {
                clickCount = 0;
            }

            lastClickTime = DateTime.Now;
            clickCount++;

            if (clickCount == 3)
            {
                ActivateLogoEasterEgg(sender);
                clickCount = 0;
            }
        }

        /// <summary>
        /// Active l'easter egg du logo - Rotation cool
        /// </summary>
        private static void ActivateLogoEasterEgg(object sender)
        {
            var element = sender as FrameworkElement;
            var window = Window.GetWindow(element);

            // Une fenêtre ne se transforme pas : c'est son contenu qui tourne.
            if (window?.Content is UIElement content)
            {
                // The content's existing RenderTransform is replaced here and set to null
                // afterwards, so a transform set elsewhere does not survive.
                var rotateTransform = new RotateTransform(0);
                content.RenderTransform = rotateTransform;
                content.RenderTransformOrigin = new Point(0.5, 0.5);

                // One full turn in two seconds, slow at both ends.
                var animation = new DoubleAnimation
                {
                    From = 0,
                    To = 360,
                    Duration = TimeSpan.FromSeconds(2),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                };

                // The box shows only after the spin ends and the transform is cleared, so it
                // appears over upright content.
                animation.Completed += (s, e) =>
                {
                    content.RenderTransform = null;

                    MessageBox.Show(
                        Loc.T("Egg_Rotation"),
                        Loc.T("Egg_RotationTitle"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );
                };

                rotateTransform.BeginAnimation(RotateTransform.AngleProperty, animation);
            }
        }

        /// <summary>
        /// Easter egg navigation : DTSHR = Dashboard, Tasks, Schedule, History, Restore
        /// Déclenche un mode "turbo"
        /// </summary>
        public static void TrackNavigation(string navButton)
        {
            // Settings maps to E, which is absent from SECRET_NAV, so visiting it breaks a run.
            // Unknown names map to an empty string, add nothing and leave the run intact.
            string letter = navButton switch
            {
                "NavDashboard" => "D",
                "NavTasks" => "T",
                "NavSchedule" => "S",
                "NavHistory" => "H",
                "NavRestore" => "R",
                "NavSettings" => "E",
                _ => ""
            };

            navSequence += letter;

            // Keeps the last five letters. For example, "EDTSHR" trims to "DTSHR" and matches.
            if (navSequence.Length > SECRET_NAV.Length)
            {
                navSequence = navSequence.Substring(navSequence.Length - SECRET_NAV.Length);
            }

            if (navSequence == SECRET_NAV)
            {
                ActivateNavigationEasterEgg();
                // Clearing after a match means a new full run is needed; the trailing letters
                // cannot count again.
                navSequence = "";
            }
        }

        /// <summary>
        /// Active l'easter egg de navigation - Mode Turbo
        /// </summary>
        private static void ActivateNavigationEasterEgg()
        {
            // Answering Yes shows a second box; No closes without further effect.
            if (MessageBox.Show(
                Loc.T("Egg_TurboQuestion"),
                Loc.T("Egg_TurboTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                MessageBox.Show(
                    Loc.T("Egg_TurboOn"),
                    Loc.T("Egg_TurboOnTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
        }

        /// <summary>
        /// Vérifie les dates spéciales (le 1er avril, un message s'affiche toutes les 30 minutes)
        /// </summary>
        public static void CheckSpecialDates(Window window)
        {
            // The date is captured once, so nothing happens unless this is called on April 1
            // itself.
            DateTime today = DateTime.Today;

            if (today.Month == 4 && today.Day == 1)
            {
                // The first message appears thirty minutes after the call, not at once.
                // DispatcherTimer ticks on the UI thread, so each box is modal there.
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMinutes(30)
                };

                timer.Tick += (s, e) =>
                {
                    // Compares with the captured day, so the first tick after midnight stops the
                    // timer without showing anything.
                    if (DateTime.Today != today)
                    {
                        timer.Stop();
                        return;
                    }
                    MessageBox.Show(
                        Loc.T("Egg_AprilFool"),
                        Loc.T("Egg_AprilFoolTitle"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );
                };

                timer.Start();
            }
        }
    }
}
