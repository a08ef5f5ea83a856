/*
 * Shows the backup history as animated counters and a list of cards grouped by day. On load it
 * gets the history service from the App, copies its entries, counts the four statistics up from
 * zero, then builds a filter from the status combo box and two date pickers. It asks the service
 * for matching runs and rebuilds the list in code as date headers, each followed by that day's
 * cards, newest first. Clicking a card opens a details message box, which for a successful or
 * warning run of a still-known task can open a timeline window. Refresh, filter changes and
 * clearing all go back through ApplyFilters, and nothing is shown until the service has been
 * obtained.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Linq;
using CalreZo.Services;
using CalreZo.Models;

namespace CalreZo.Views
{
    public partial class HistoryView : UserControl
    {
        /// <summary>
        /// Set in the Loaded handler; it stays null if the current Application is not an App or
        /// returns no service, and then loading, statistics and filtering all return early.
        /// </summary>
        private BackupHistoryService? _historyService;
        /// <summary>
        /// Copied with ToList on each load, so it is a separate list whose membership does not
        /// follow later changes to the service's History collection.
        /// </summary>
        private List<BackupHistoryItem> _allHistoryItems = new();
        /// <summary>
        /// The list DisplayHistory renders; ApplyFilters replaces it wholesale with what the
        /// service returns for the current filter.
        /// </summary>
        private List<BackupHistoryItem> _filteredHistoryItems = new();

        public HistoryView()
        {
            InitializeComponent();
            // Work is deferred to Loaded so the named XAML controls exist; WPF can raise Loaded
            // again when the control re-enters a visual tree, which reloads everything.
            Loaded += HistoryView_Loaded;
        }

        /// <summary>
        /// async void because it is an event handler; the awaited task comes back already
        /// completed.
        /// </summary>
        private async void HistoryView_Loaded(object sender, RoutedEventArgs e)
        {
            var app = Application.Current as App;
            if (app != null)
            {
                _historyService = app.GetHistoryService();
                if (_historyService != null)
                {
                    await LoadHistoryAsync();
                }
            }
        }

        /// <summary>
        /// Despite returning a Task, all work runs synchronously on the UI thread and a completed
        /// task is returned; exceptions are caught here and shown, never handed to the awaiting
        /// handlers.
        /// </summary>
        private Task LoadHistoryAsync()
        {
            try
            {
                if (_historyService == null) return Task.CompletedTask;

                ShowLoading(true);

                // The service is rechecked at the top of this try, so this line only runs with a
                // non-null service.
                _allHistoryItems = _historyService.History.ToList();

                // Afficher les statistiques avec animation
                UpdateStatistics();

                // Appliquer les filtres
                ApplyFilters();

                ShowLoading(false);
            }
            catch (Exception ex)
            {
                // Hiding the loading panel in the catch too keeps a failure in statistics or
                // filtering from leaving it visible.
                ShowLoading(false);
                MessageBox.Show(Loc.F("History_LoadError", ex.Message), Loc.T("Common_Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return Task.CompletedTask;
        }

        private void UpdateStatistics()
        {
            if (_historyService == null) return;

            // Statistics come from the service as a whole, not from the filtered list, so the
            // counters stay the same when filters change and only move on load or refresh.
            var stats = _historyService.GetStatistics();

            // Animer les compteurs
            AnimateCounter(TotalBackupsText, stats.TotalBackups);
            AnimateCounter(SuccessBackupsText, stats.SuccessfulBackups);
            AnimateCounter(WarningBackupsText, stats.WarningBackups);
            AnimateCounter(ErrorBackupsText, stats.FailedBackups);
        }

        /// <summary>
        /// Counts the text block from 0 to targetValue over 800 ms using an ease-out cubic curve,
        /// on a DispatcherTimer that ticks roughly every 16 ms. Each call makes its own timer, so a
        /// refresh during a running count starts a second timer writing to the same block until the
        /// first finishes.
        /// </summary>
        private void AnimateCounter(TextBlock textBlock, int targetValue)
        {
            int currentValue = 0;
            // Progress is measured from wall-clock time, not from the number of ticks, so late
            // ticks jump ahead rather than lengthening the animation.
            var startTime = DateTime.Now;
            var duration = TimeSpan.FromMilliseconds(800);

            var timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(16); // ~60 FPS
            timer.Tick += (s, e) =>
            {
                var elapsed = DateTime.Now - startTime;
                // Clamped at 1 so the final tick can't overshoot the target.
                var progress = Math.Min(elapsed.TotalMilliseconds / duration.TotalMilliseconds, 1.0);

                // Easing function pour une animation plus fluide
                var easedProgress = 1 - Math.Pow(1 - progress, 3); // EaseOutCubic

                // Example: target 100, 400 ms elapsed gives progress 0.5, eased 1 − 0.5³ = 0.875,
                // and the cast truncates 87.5 to 87.
                currentValue = (int)(targetValue * easedProgress);
                textBlock.Text = currentValue.ToString();

                if (progress >= 1.0)
                {
                    // The timer stops itself once progress reaches 1, so each counter finishes
                    // after about 800 ms with the exact target shown.
                    timer.Stop();
                    textBlock.Text = targetValue.ToString();
                }
            };
            timer.Start();
        }

        private void ApplyFilters()
        {
            if (_historyService == null) return;

            // A new filter is built from the current control values on every call, so nothing
            // carries over from the previous filtering.
            var filter = new HistoryFilter();

            // Filtre de statut
            if (StatusFilter.SelectedIndex > 0)
            {
                // Index 0 leaves Status unset; 1 to 3 map to Success, Warning and Error in that
                // order; any higher index yields null.
                filter.Status = StatusFilter.SelectedIndex switch
                {
                    1 => BackupStatus.Success,
                    2 => BackupStatus.Warning,
                    3 => BackupStatus.Error,
                    _ => null
                };
            }

            // Filtre de date
            filter.StartDate = StartDateFilter.SelectedDate;
            // Makes the end date inclusive: a picked day D becomes D at 23:59:59.9999999, one tick
            // before midnight, so runs later that day still match.
            filter.EndDate = EndDateFilter.SelectedDate?.Date.AddDays(1).AddTicks(-1);

            _filteredHistoryItems = _historyService.GetFilteredHistory(filter);
            DisplayHistory();
        }

        private void DisplayHistory()
        {
            // The whole list is rebuilt from scratch on each call; no header or card is reused.
            HistoryItemsControl.Items.Clear();

            if (_filteredHistoryItems.Count == 0)
            {
                // Both panels' visibility is set on each path, so a later non-empty result
                // switches back from the empty state correctly.
                EmptyStatePanel.Visibility = Visibility.Visible;
                HistoryScrollViewer.Visibility = Visibility.Collapsed;
                return;
            }

            EmptyStatePanel.Visibility = Visibility.Collapsed;
            HistoryScrollViewer.Visibility = Visibility.Visible;

            // Grouper par date
            var groupedHistory = _filteredHistoryItems
                .GroupBy(h => h.StartTime.Date)
                .OrderByDescending(g => g.Key);

            foreach (var dateGroup in groupedHistory)
            {
                // En-tête de date
                var dateHeader = CreateDateHeader(dateGroup.Key);
                HistoryItemsControl.Items.Add(dateHeader);

                // Cartes d'historique pour ce jour
                foreach (var item in dateGroup.OrderByDescending(h => h.StartTime))
                {
                    var card = CreateHistoryCard(item);
                    HistoryItemsControl.Items.Add(card);

                    // Animation d'apparition
                    card.Opacity = 0;
                    // All cards start their 300 ms fade at the same moment; there is no stagger
                    // between them.
                    var animation = new DoubleAnimation
                    {
                        From = 0,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(300)
                    };
                    card.BeginAnimation(OpacityProperty, animation);
                }
            }
        }

        private Border CreateDateHeader(DateTime date)
        {
            var dateText = GetRelativeDateText(date);

            var border = new Border
            {
                Margin = new Thickness(0, 20, 0, 10),
                Padding = new Thickness(0, 0, 0, 5),
                BorderBrush = new SolidColorBrush(Color.FromRgb(75, 85, 99)),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };

            var textBlock = new TextBlock
            {
                Text = dateText,
                FontSize = 16,
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175))
            };

            border.Child = textBlock;
            return border;
        }

        /// <summary>
        /// Today and yesterday get localized words; days two to six back show the weekday name and
        /// anything older shows the long date, both in the current culture. Example: on a Friday,
        /// last Saturday shows its weekday, but last Friday (seven days back) shows the long date,
        /// so one weekday name never covers two days. Dates after today also fall through to the
        /// weekday name.
        /// </summary>
        private string GetRelativeDateText(DateTime date)
        {
            var today = DateTime.Today;
            var yesterday = today.AddDays(-1);

            if (date.Date == today)
                return Loc.T("History_Today");
            if (date.Date == yesterday)
                return Loc.T("History_Yesterday");
            if (date.Date > today.AddDays(-7))
                return date.ToString("dddd"); // Jour de la semaine
            return date.ToString("D"); // Date longue
        }

        /// <summary>
        /// Builds one card: a 5-pixel status strip in column 0, and in column 1 a header row (icon,
        /// task name, short start time), a three-column details row, and an optional block of error
        /// and warning lines. The item is captured by the click handler, so each card opens details
        /// for its own run.
        /// </summary>
        private Border CreateHistoryCard(BackupHistoryItem item)
        {
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(31, 41, 55)),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 10),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            // Effet de survol
            card.MouseEnter += (s, e) =>
            {
                // Hover lightens the background and shifts the card 2 pixels right; MouseLeave
                // restores the same color set when the card was created and a zero offset, so both
                // must be kept in step.
                card.Background = new SolidColorBrush(Color.FromRgb(41, 51, 65));
                card.RenderTransform = new TranslateTransform(2, 0);
            };

            card.MouseLeave += (s, e) =>
            {
                card.Background = new SolidColorBrush(Color.FromRgb(31, 41, 55));
                card.RenderTransform = new TranslateTransform(0, 0);
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Barre de statut colorée
            var statusBar = new Rectangle
            {
                Fill = GetStatusBrush(item.Status),
                RadiusX = 4,
                RadiusY = 4
            };
            Grid.SetColumn(statusBar, 0);
            grid.Children.Add(statusBar);

            // Contenu principal
            var contentPanel = new StackPanel
            {
                Margin = new Thickness(20)
            };
            Grid.SetColumn(contentPanel, 1);

            // Ligne d'en-tête
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftPanel = new StackPanel { Orientation = Orientation.Horizontal };

            var statusIcon = new TextBlock
            {
                Text = GetStatusIcon(item.Status),
                FontSize = 20,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            leftPanel.Children.Add(statusIcon);

            var taskName = new TextBlock
            {
                Text = item.TaskName,
                FontSize = 18,
                FontWeight = FontWeights.Medium,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            };
            leftPanel.Children.Add(taskName);

            Grid.SetColumn(leftPanel, 0);
            headerGrid.Children.Add(leftPanel);

            var timeText = new TextBlock
            {
                Text = item.StartTime.ToString("t"),
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(timeText, 1);
            headerGrid.Children.Add(timeText);

            contentPanel.Children.Add(headerGrid);

            // Détails
            var detailsGrid = new Grid
            {
                Margin = new Thickness(30, 10, 0, 0)
            };
            detailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            detailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            detailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Type
            var typePanel = CreateDetailPanel(Loc.T("History_Type"), GetBackupTypeText(item.BackupType));
            Grid.SetColumn(typePanel, 0);
            detailsGrid.Children.Add(typePanel);

            // Fichiers
            var filesText = $"{item.ProcessedFiles:N0} / {item.TotalFiles:N0}";
            if (item.FailedFiles > 0)
                filesText += $" (❌ {item.FailedFiles})";
            var filesPanel = CreateDetailPanel(Loc.T("History_Files"), filesText);
            Grid.SetColumn(filesPanel, 1);
            detailsGrid.Children.Add(filesPanel);

            // Taille et durée
            var sizeAndDuration = FormatBytes(item.ProcessedSize) + " • " + FormatDuration(item.Duration);
            var sizePanel = CreateDetailPanel(Loc.T("History_SizeDuration"), sizeAndDuration);
            Grid.SetColumn(sizePanel, 2);
            detailsGrid.Children.Add(sizePanel);

            contentPanel.Children.Add(detailsGrid);

            // Erreurs/Avertissements
            if (item.Errors.Any() || item.Warnings.Any())
            {
                // Shows at most two errors and two warnings; the localized "more" line is added
                // when either list holds more than two, so the block has at most five lines.
                var messagesPanel = new StackPanel { Margin = new Thickness(30, 10, 0, 0) };

                foreach (var error in item.Errors.Take(2))
                {
                    messagesPanel.Children.Add(new TextBlock
                    {
                        Text = "❌ " + error,
                        FontSize = 13,
                        Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 2, 0, 2)
                    });
                }

                foreach (var warning in item.Warnings.Take(2))
                {
                    messagesPanel.Children.Add(new TextBlock
                    {
                        Text = "⚠️ " + warning,
                        FontSize = 13,
                        Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11)),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 2, 0, 2)
                    });
                }

                if (item.Errors.Count > 2 || item.Warnings.Count > 2)
                {
                    messagesPanel.Children.Add(new TextBlock
                    {
                        Text = Loc.T("History_More"),
                        FontSize = 12,
                        Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                        FontStyle = FontStyles.Italic,
                        Margin = new Thickness(0, 2, 0, 0)
                    });
                }

                contentPanel.Children.Add(messagesPanel);
            }

            grid.Children.Add(contentPanel);
            card.Child = grid;

            // Clic pour voir les détails
            card.MouseLeftButtonUp += (s, e) => ShowHistoryDetails(item);

            return card;
        }

        /// <summary>
        /// Stacks a small grey label over a lighter value; used for the three columns of the
        /// details row.
        /// </summary>
        private StackPanel CreateDetailPanel(string label, string value)
        {
            var panel = new StackPanel();

            var labelText = new TextBlock
            {
                Text = label,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                Margin = new Thickness(0, 0, 0, 2)
            };
            panel.Children.Add(labelText);

            var valueText = new TextBlock
            {
                Text = value,
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(209, 213, 219))
            };
            panel.Children.Add(valueText);

            return panel;
        }

        private void ShowHistoryDetails(BackupHistoryItem item)
        {
            // The arguments are passed positionally: name, start and end in general date-time
            // format, duration, processed/total files, size, error count, warning count, and must
            // line up with the placeholders of the History_Details resource.
            var details = Loc.F("History_Details",
                item.TaskName,
                item.StartTime.ToString("G"),
                item.EndTime.ToString("G"),
                FormatDuration(item.Duration),
                $"{item.ProcessedFiles:N0} / {item.TotalFiles:N0}",
                FormatBytes(item.ProcessedSize),
                item.Errors.Count,
                item.Warnings.Count);

            // If the entry still resolves to a known task and the run succeeded
            // (possibly with warnings), offer a shortcut to view that run in Timeline.
            var app = Application.Current as App;
            // A missing App, missing task manager or a task that no longer exists all give null
            // here, and the plain OK box is shown instead.
            var taskRef = app?.GetTaskManager()?.GetTask(item.TaskId);
            // Runs with Error, InProgress, Cancelled or any other status never offer the timeline,
            // even when the task still exists.
            if (taskRef != null && (item.Status == BackupStatus.Success || item.Status == BackupStatus.Warning))
            {
                var choice = MessageBox.Show(
                    $"{details}\n\n{Loc.T("History_OpenTimeline")}",
                    Loc.T("History_DetailsTitle"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (choice == MessageBoxResult.Yes)
                {
                    // Opened with Show, not ShowDialog, so the history stays usable; it receives
                    // the live task and the run's start time, and its owner is the window hosting
                    // this control.
                    var window = new CalreZo.Windows.TimelineWindow(taskRef, item.StartTime)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    window.Show();
                }
            }
            else
            {
                MessageBox.Show(details, Loc.T("History_DetailsTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private Brush GetStatusBrush(BackupStatus status)
        {
            // Cancelled has no case here and gets the same grey as unknown statuses, while
            // GetStatusIcon gives it its own icon.
            return status switch
            {
                BackupStatus.Success => new SolidColorBrush(Color.FromRgb(16, 185, 129)),
                BackupStatus.Warning => new SolidColorBrush(Color.FromRgb(245, 158, 11)),
                BackupStatus.Error => new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                BackupStatus.InProgress => new SolidColorBrush(Color.FromRgb(59, 130, 246)),
                _ => new SolidColorBrush(Color.FromRgb(107, 114, 128))
            };
        }

        private string GetStatusIcon(BackupStatus status)
        {
            return status switch
            {
                BackupStatus.Success => "✅",
                BackupStatus.Warning => "⚠️",
                BackupStatus.Error => "❌",
                BackupStatus.InProgress => "🔄",
                BackupStatus.Cancelled => "🚫",
                _ => "❓"
            };
        }

        private string GetBackupTypeText(BackupType type)
        {
            return type switch
            {
                BackupType.Full => Loc.T("BackupType_Full"),
                BackupType.Incremental => Loc.T("BackupType_Incremental"),
                BackupType.Differential => Loc.T("BackupType_Differential"),
                BackupType.Mirror => Loc.T("BackupType_Mirror"),
                _ => Loc.T("History_UnknownType")
            };
        }

        /// <summary>
        /// Delegates to the shared formatter, so the card and the details box show sizes the same
        /// way.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            return Helpers.SizeFormatter.FormatBytes(bytes);
        }

        private static string FormatDuration(TimeSpan duration)
        {
            // Delegates to the recent-backups formatter, so durations read the same here and
            // wherever that formatter is used.
            return CalreZo.ViewModels.RecentBackupItem.FormatDuration(duration);
        }

        private void ShowLoading(bool show)
        {
            LoadingPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Animer le bouton
            if (sender is Button button)
            {
                // A new RotateTransform is attached on each click, so every click spins the button
                // again from 0 degrees.
                var rotateTransform = new RotateTransform();
                button.RenderTransform = rotateTransform;
                button.RenderTransformOrigin = new Point(0.5, 0.5);

                var animation = new DoubleAnimation
                {
                    From = 0,
                    To = 360,
                    Duration = TimeSpan.FromSeconds(1),
                    EasingFunction = new QuadraticEase()
                };

                // The spin is started and not awaited; reloading begins right away while the
                // button turns.
                rotateTransform.BeginAnimation(RotateTransform.AngleProperty, animation);
            }

            await LoadHistoryAsync();
        }

        private void StatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored until the control has loaded, since during XAML initialization the other
            // named controls ApplyFilters reads may not be assigned yet and no service is
            // available.
            if (IsLoaded)
                ApplyFilters();
        }

        private void DateFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Same load guard as the status handler, for the same reason.
            if (IsLoaded)
                ApplyFilters();
        }

        private void ClearFiltersButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting these values can itself raise the filter-change handlers, so filtering may
            // run more than once; the explicit call at the end makes sure one pass runs with all
            // three filters cleared.
            StatusFilter.SelectedIndex = 0;
            StartDateFilter.SelectedDate = null;
            EndDateFilter.SelectedDate = null;
            ApplyFilters();
        }
    }
}
