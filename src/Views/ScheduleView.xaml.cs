/*
 * Builds the backup schedule page in code: a six-week month grid, the tasks planned on the
 * selected day, the next runs within thirty days, and task counts for today and the current week.
 * LoadScheduledTasks runs on Loaded and on DataContextChanged. It gets the task manager from the
 * App and then redraws the calendar, the upcoming list, the statistics and the selected day, in
 * that order. Which days carry tasks is decided entirely by ScheduleCalculator.OccurrencesOn and
 * NextOccurrence. The month buttons redraw only the grid, so the side lists and counts stay as
 * they were.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MahApps.Metro.IconPacks;
using CalreZo.Helpers;
using CalreZo.Models;
using CalreZo.Services;

namespace CalreZo.Views
{
    public partial class ScheduleView : UserControl
    {
        /// <summary>
        /// Null until LoadScheduledTasks finds an App that returns a manager; while it is null,
        /// GetTasksForDate yields an empty list and nothing task-related is drawn.
        /// </summary>
        private BackupTaskManager? _taskManager;
        /// <summary>
        /// Only its Year and Month are read, for the grid and the header; it is set from
        /// DateTime.Now, so its time and day parts carry no meaning.
        /// </summary>
        private DateTime _currentMonth;
        /// <summary>
        /// Compared with == against midnight dates built by the grid, so it must stay a pure date
        /// with no time part, as DateTime.Today and the clicked cell dates are.
        /// </summary>
        private DateTime? _selectedDate;
        /// <summary>
        /// The button whose Tag is "Selected", kept so the next click can clear its highlight;
        /// CreateDayButton reassigns it whenever a redrawn grid contains the selected date.
        /// </summary>
        private Button? _selectedDayButton;

        public ScheduleView()
        {
            InitializeComponent();
            // AbbreviatedDayNames starts with Sunday at index 0, so (i + 1) % 7 gives Monday first
            // and Sunday last (i = 6 maps to index 0), matching the Monday-based grid; TrimEnd
            // drops trailing dots that some cultures put on abbreviations.
            var dayNames = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames;
            for (int i = 0; i < 7; i++)
            {
                var label = new TextBlock
                {
                    Text = dayNames[(i + 1) % 7].TrimEnd('.').ToUpper(CultureInfo.CurrentCulture),
                    Foreground = FindResource("ModernSubTextBrush") as System.Windows.Media.Brush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontWeight = FontWeights.Medium,
                    FontSize = 12
                };
                DayNamesGrid.Children.Add(label);
            }
            _currentMonth = DateTime.Now;
            _selectedDate = DateTime.Today;
            
            // Both handlers rebuild everything, so a view that is loaded again or given a new
            // DataContext always shows fresh data.
            Loaded += (s, e) => LoadScheduledTasks();
            DataContextChanged += (s, e) => LoadScheduledTasks();
        }

        private void LoadScheduledTasks()
        {
            // If the application object is not App, or it has no task manager, the view stays
            // empty and no error is raised.
            if (Application.Current is App app)
            {
                _taskManager = app.GetTaskManager();
                if (_taskManager != null)
                {
                    // The calendar is drawn first because CreateDayButton is what records
                    // _selectedDayButton for the selected date.
                    UpdateCalendar();
                    UpdateUpcomingBackups();
                    UpdateStatistics();
                    if (_selectedDate.HasValue)
                    {
                        UpdateSelectedDayTasks(_selectedDate.Value);
                    }
                }
            }
        }

        private void UpdateCalendar()
        {
            var monthName = _currentMonth.ToString("MMMM yyyy");
            // The culture's month name may begin in lower case, so only its first character is
            // upper-cased; the year part is untouched.
            TxtCurrentMonth.Text = char.ToUpper(monthName[0], CultureInfo.CurrentCulture) + monthName[1..];
            CalendarGrid.Children.Clear();
            var firstDayOfMonth = new DateTime(_currentMonth.Year, _currentMonth.Month, 1);
            // DayOfWeek numbers Sunday as 0, so subtracting it and adding 1 lands on the Monday of
            // that week; a month starting on Wednesday (3) steps back 2 days. For Sunday (0) this
            // lands on the following Monday, after the 1st, which the next check moves back a
            // week.
            var firstDayOfWeek = firstDayOfMonth.AddDays(-(int)firstDayOfMonth.DayOfWeek + 1);
            if (firstDayOfMonth.DayOfWeek == DayOfWeek.Sunday)
                firstDayOfWeek = firstDayOfWeek.AddDays(-7);
            // Forty-two cells are six rows of seven, which always reach past the end of the month
            // from a Monday start; where each cell lands is left to CalendarGrid's layout.
            for (int i = 0; i < 42; i++)
            {
                var currentDate = firstDayOfWeek.AddDays(i);
                var dayButton = CreateDayButton(currentDate);
                CalendarGrid.Children.Add(dayButton);
            }
        }

        private Button CreateDayButton(DateTime date)
        {
            var button = new Button
            {
                Content = date.Day.ToString(),
                Style = FindResource("CalendarDayButton") as Style,
                Tag = date == _selectedDate ? "Selected" : null
            };
            // Days from the previous or next month are shown but disabled; only the month number
            // is compared, which is enough because the grid spans at most three consecutive
            // months.
            if (date.Month != _currentMonth.Month)
            {
                button.IsEnabled = false;
            }
            if (_taskManager != null)
            {
                // Each cell queries every task, so one redraw calls OccurrencesOn 42 times per
                // task.
                var hasTasks = GetTasksForDate(date).Any();
                if (hasTasks)
                {
                    // The tooltip carries a fixed marker value, not localized text, and is set
                    // only when at least one task falls on that day.
                    button.ToolTip = "HasTasks";
                }
            }
            // The lambda captures this button and date, so each cell reports its own date;
            // disabled cells never raise Click.
            button.Click += (s, e) => DayButton_Click(button, date);
            // When the selected date is not in the new grid, _selectedDayButton still points at a
            // button from the previous grid; clearing its Tag later has no visible effect.
            if (date == _selectedDate)
            {
                _selectedDayButton = button;
            }
            return button;
        }

        private void DayButton_Click(Button clickedButton, DateTime date)
        {
            // The old highlight is cleared before the new one is set; clicking the already
            // selected day clears and then sets the same Tag.
            if (_selectedDayButton != null)
            {
                _selectedDayButton.Tag = null;
            }
            clickedButton.Tag = "Selected";
            _selectedDayButton = clickedButton;
            _selectedDate = date;
            UpdateSelectedDayTasks(date);
        }

        private void UpdateSelectedDayTasks(DateTime date)
        {
            // The list is rebuilt from scratch, so the previous day's cards never linger.
            SelectedDayTasksList.Children.Clear();
            // "D" is the culture's long date pattern, passed into the localized heading format.
            TxtSelectedDate.Text = Loc.F("Schedule_TasksOn", date.ToString("D"));
            var tasks = GetTasksForDate(date);
            if (!tasks.Any())
            {
                // The empty state uses a fixed RGB background rather than a theme resource.
                var emptyState = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(20)
                };
                var emptyPanel = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                var emptyIcon = new PackIconMaterial
                {
                    Kind = PackIconMaterialKind.CalendarBlank,
                    Width = 40,
                    Height = 40,
                    Foreground = FindResource("ModernSubTextBrush") as System.Windows.Media.Brush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 10)
                };
                emptyPanel.Children.Add(emptyIcon);
                var emptyText = new TextBlock
                {
                    Text = Loc.T("Schedule_NoneThisDay"),
                    Foreground = FindResource("ModernSubTextBrush") as System.Windows.Media.Brush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontSize = 14
                };
                emptyPanel.Children.Add(emptyText);
                emptyState.Child = emptyPanel;
                SelectedDayTasksList.Children.Add(emptyState);
                return;
            }
            // Tasks arrive already ordered by GetTasksForDate, so the cards follow that order.
            foreach (var task in tasks)
            {
                var taskCard = CreateSelectedDayTaskCard(task, date);
                SelectedDayTasksList.Children.Add(taskCard);
            }
        }

        /// <summary>
        /// Three columns: an auto-width clock icon, the name and times taking the remaining width,
        /// and an auto-width schedule-type badge on the right.
        /// </summary>
        private Border CreateSelectedDayTaskCard(BackupTask task, DateTime date)
        {
            var card = new Border
            {
                Style = FindResource("ScheduledTaskCard") as Style
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var icon = new PackIconMaterial
            {
                Kind = PackIconMaterialKind.Clock,
                Width = 24,
                Height = 24,
                Foreground = FindResource("AccentBrush") as System.Windows.Media.Brush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 15, 0)
            };
            Grid.SetColumn(icon, 0);
            grid.Children.Add(icon);
            var contentPanel = new StackPanel();
            Grid.SetColumn(contentPanel, 1);
            var nameText = new TextBlock
            {
                Text = task.Name,
                FontSize = 14,
                FontWeight = FontWeights.Medium,
                Foreground = Brushes.White
            };
            contentPanel.Children.Add(nameText);
            var timeText = new TextBlock
            {
                Text = Loc.F("Schedule_PlannedAt", FormatDayTimes(task, date)),
                FontSize = 12,
                Foreground = FindResource("ModernSubTextBrush") as System.Windows.Media.Brush,
                Margin = new Thickness(0, 2, 0, 0)
            };
            contentPanel.Children.Add(timeText);
            grid.Children.Add(contentPanel);
            var scheduleTypeBorder = new Border
            {
                Background = GetScheduleTypeBrush(task.ScheduleType),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 4, 8, 4),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(scheduleTypeBorder, 2);
            var typeText = new TextBlock
            {
                Text = GetScheduleTypeShortText(task.ScheduleType),
                FontSize = 11,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Medium
            };
            scheduleTypeBorder.Child = typeText;
            grid.Children.Add(scheduleTypeBorder);
            card.Child = grid;
            return card;
        }

        /// <summary>
        /// No IsActive check is made here, so whether inactive or manual tasks appear depends
        /// wholly on OccurrencesOn returning no entries for them.
        /// </summary>
        private List<BackupTask> GetTasksForDate(DateTime date)
        {
            if (_taskManager == null)
                return new List<BackupTask>();
            // Tasks with at least one occurrence on the date are kept and sorted by the first
            // entry OccurrencesOn returns; OrderBy is stable, so ties keep the manager's order.
            return _taskManager.Tasks
                .Select(task => new { Task = task, Occurrences = ScheduleCalculator.OccurrencesOn(task, date) })
                .Where(item => item.Occurrences.Count > 0)
                .OrderBy(item => item.Occurrences[0])
                .Select(item => item.Task)
                .ToList();
        }

        private void UpdateStatistics()
        {
            if (_taskManager == null)
                return;
            // This counts tasks, not runs: a task that runs three times today adds 1.
            var todayTasks = GetTasksForDate(DateTime.Today).Count;
            TxtTodayTasksCount.Text = todayTasks.ToString();
            // Same Monday-start rule as the calendar, so on a Sunday the week is the six days
            // before plus that Sunday.
            var weekStart = DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek + 1);
            if (DateTime.Today.DayOfWeek == DayOfWeek.Sunday)
                weekStart = weekStart.AddDays(-7);
            // weekEnd is exclusive, so the loop covers exactly Monday through Sunday; a task that
            // runs on 5 days of the week adds 5.
            var weekEnd = weekStart.AddDays(7);
            int weekTasks = 0;
            for (var date = weekStart; date < weekEnd; date = date.AddDays(1))
            {
                weekTasks += GetTasksForDate(date).Count;
            }
            TxtWeekTasksCount.Text = weekTasks.ToString();
        }

        private void UpdateUpcomingBackups()
        {
            UpcomingBackupsList.Children.Clear();
            // The empty state appears when no task is both active and non-manual, even if the
            // manager holds tasks.
            if (_taskManager == null || !_taskManager.Tasks.Any(t => t.IsActive && t.ScheduleType != "manual"))
            {
                var emptyState = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(30)
                };
                var emptyPanel = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                var emptyIcon = new PackIconMaterial
                {
                    Kind = PackIconMaterialKind.CalendarRemove,
                    Width = 50,
                    Height = 50,
                    Foreground = FindResource("ModernSubTextBrush") as System.Windows.Media.Brush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 15)
                };
                emptyPanel.Children.Add(emptyIcon);
                var emptyText = new TextBlock
                {
                    Text = Loc.T("Schedule_NoScheduled"),
                    Foreground = FindResource("ModernSubTextBrush") as System.Windows.Media.Brush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontSize = 14,
                    Margin = new Thickness(0, 0, 0, 5)
                };
                emptyPanel.Children.Add(emptyText);
                var emptyHint = new TextBlock
                {
                    Text = Loc.T("Schedule_EmptyText"),
                    Foreground = FindResource("ModernSubTextBrush") as System.Windows.Media.Brush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontSize = 12,
                    Opacity = 0.7
                };
                emptyPanel.Children.Add(emptyHint);
                emptyState.Child = emptyPanel;
                UpcomingBackupsList.Children.Add(emptyState);
                return;
            }
            var upcomingTasks = new List<(DateTime Date, BackupTask Task)>();
            var now = DateTime.Now;
            // The window is measured from the current moment, so a run 30 days ahead at a later
            // time of day than now falls outside it.
            var thirtyDaysLater = now.AddDays(30);
            foreach (var task in _taskManager.Tasks.Where(t => t.IsActive && t.ScheduleType != "manual"))
            {
                var nextExecution = GetNextExecutionForTask(task, now);
                // A null result means no next run exists; such tasks are left out, as are runs
                // beyond the window.
                if (nextExecution.HasValue && nextExecution.Value <= thirtyDaysLater)
                {
                    upcomingTasks.Add((nextExecution.Value, task));
                }
            }
            // Sorting happens before Take, so these are the ten earliest runs across all tasks.
            foreach (var upcomingTask in upcomingTasks.OrderBy(x => x.Date).Take(10))
            {
                var backupCard = CreateUpcomingBackupCard(upcomingTask.Date, upcomingTask.Task);
                UpcomingBackupsList.Children.Add(backupCard);
            }
        }

        private DateTime? GetNextExecutionForTask(BackupTask task, DateTime fromDate)
            => ScheduleCalculator.NextOccurrence(task, fromDate);

        private Border CreateUpcomingBackupCard(DateTime date, BackupTask task)
        {
            var card = new Border
            {
                Style = FindResource("ScheduledTaskCard") as Style
            };
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var topPanel = new Grid();
            topPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetRow(topPanel, 0);
            var nameText = new TextBlock
            {
                Text = task.Name,
                FontSize = 14,
                FontWeight = FontWeights.Medium,
                Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nameText, 0);
            topPanel.Children.Add(nameText);
            var scheduleTypeBorder = new Border
            {
                Background = GetScheduleTypeBrush(task.ScheduleType),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(10, 0, 0, 0)
            };
            Grid.SetColumn(scheduleTypeBorder, 1);
            var typeText = new TextBlock
            {
                Text = GetScheduleTypeShortText(task.ScheduleType),
                FontSize = 10,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Medium
            };
            scheduleTypeBorder.Child = typeText;
            topPanel.Children.Add(scheduleTypeBorder);
            grid.Children.Add(topPanel);
            var bottomPanel = new StackPanel();
            Grid.SetRow(bottomPanel, 1);
            var datePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 5, 0, 0)
            };
            var dateIcon = new PackIconMaterial
            {
                Kind = PackIconMaterialKind.Calendar,
                Width = 12,
                Height = 12,
                Foreground = FindResource("ModernSubTextBrush") as System.Windows.Media.Brush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            };
            datePanel.Children.Add(dateIcon);
            var dateText = new TextBlock
            {
                Text = Loc.F("Time_DayAt", date.ToString("ddd d MMM"), date.ToString("t")),
                FontSize = 12,
                Foreground = FindResource("ModernSubTextBrush") as System.Windows.Media.Brush
            };
            datePanel.Children.Add(dateText);
            bottomPanel.Children.Add(datePanel);
            // DateTime.Now is read again here, a little after the time used to pick the runs; if
            // the run is no longer in the future, the countdown row is omitted.
            var timeRemaining = date - DateTime.Now;
            if (timeRemaining.TotalMinutes > 0)
            {
                var timePanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 2, 0, 0)
                };
                var timeIcon = new PackIconMaterial
                {
                    Kind = PackIconMaterialKind.ClockOutline,
                    Width = 12,
                    Height = 12,
                    Foreground = FindResource("AccentBrush") as System.Windows.Media.Brush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 5, 0)
                };
                timePanel.Children.Add(timeIcon);
                string timeRemainingText;
                // Each unit is truncated, not rounded: 2 days 5 hours shows 2 days; 3 h 7 min
                // gives TotalHours 3.1 and 187 % 60 = 7, shown as "07"; 45.8 minutes shows 45.
                if (timeRemaining.TotalDays >= 1)
                {
                    timeRemainingText = Loc.Count((int)timeRemaining.TotalDays, "InDays");
                }
                else if (timeRemaining.TotalHours >= 1)
                {
                    timeRemainingText = Loc.F("Schedule_InHours",
                        (int)timeRemaining.TotalHours, ((int)(timeRemaining.TotalMinutes % 60)).ToString("00"));
                }
                else
                {
                    timeRemainingText = Loc.F("Schedule_InMinutes", (int)timeRemaining.TotalMinutes);
                }
                var timeRemainingTextBlock = new TextBlock
                {
                    Text = timeRemainingText,
                    FontSize = 11,
                    Foreground = FindResource("AccentBrush") as System.Windows.Media.Brush,
                    FontWeight = FontWeights.Medium
                };
                timePanel.Children.Add(timeRemainingTextBlock);
                bottomPanel.Children.Add(timePanel);
            }
            grid.Children.Add(bottomPanel);
            card.Child = grid;
            return card;
        }

        private Brush GetScheduleTypeBrush(string scheduleType)
        {
            // Interval tasks share the daily colour. The fallback colours apply only when a
            // resource exists but is not a Brush, because FindResource throws when the key is
            // missing.
            return scheduleType switch
            {
                "daily" or "interval" => FindResource("ModernSuccessBrush") as Brush ?? new SolidColorBrush(Colors.Green),
                "weekly" => FindResource("ModernWarningBrush") as Brush ?? new SolidColorBrush(Colors.Orange),
                "monthly" => FindResource("AccentBrush") as Brush ?? new SolidColorBrush(Colors.Blue),
                _ => FindResource("ModernSubTextBrush") as Brush ?? new SolidColorBrush(Colors.Gray)
            };
        }

        /// <summary>
        /// Any unrecognised type, "manual" included, gets the manual label.
        /// </summary>
        private string GetScheduleTypeShortText(string scheduleType)
            => scheduleType switch
            {
                "daily" => Loc.T("Schedule_DailyShort"),
                "weekly" => Loc.T("Schedule_WeeklyShort"),
                "monthly" => Loc.T("Schedule_MonthlyShort"),
                "interval" => Loc.T("Schedule_IntervalShort"),
                _ => Loc.T("Schedule_ManualShort")
            };

        /// <summary>
        /// Texte des horaires d'une tâche pour un jour donné : les créneaux
        /// effectifs du jour, ou l'heure planifiée de la tâche s'il n'y en a pas.
        /// </summary>
        private static string FormatDayTimes(BackupTask task, DateTime date)
        {
            // The day's occurrences are computed again here, separately from the call made in
            // GetTasksForDate.
            var occurrences = ScheduleCalculator.OccurrencesOn(task, date);
            if (occurrences.Count == 0)
                return FormatScheduleTime(task.ScheduleTime);
            // Times use the culture's short time pattern "t"; three runs become three times joined
            // by the dot separator.
            return string.Join("  ·  ", occurrences.Select(t => t.ToString("t")));
        }

        private static string FormatScheduleTime(string scheduleTime)
        {
            // A value TimeSpan cannot parse is shown as is; "14:30" parses and is formatted as
            // today's date at that time in the short pattern.
            if (!TimeSpan.TryParse(scheduleTime, out var time))
                return scheduleTime;
            return DateTime.Today.Add(time).ToString("t");
        }

        private void BtnPreviousMonth_Click(object sender, RoutedEventArgs e)
        {
            // AddMonths clamps the day to the target month's length, which does not matter since
            // only year and month are used; the selected date and its list are left unchanged.
            _currentMonth = _currentMonth.AddMonths(-1);
            UpdateCalendar();
        }

        private void BtnNextMonth_Click(object sender, RoutedEventArgs e)
        {
            _currentMonth = _currentMonth.AddMonths(1);
            UpdateCalendar();
        }
    }
}
