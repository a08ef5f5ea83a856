/*
 * Lists task templates as cards and lets the user pick one, start from scratch, or put the choice
 * off. Each TemplateCard starts one folder-size scan per source path and re-raises SizeText
 * whenever a scan reports progress, so the displayed weight fills in over time. ShowNewTaskFlow
 * runs the picker modally and opens NewTaskWindow only when the picker ends with DialogResult
 * true, passing the chosen template or a null task. The window's Closed handler detaches every
 * card so scans that are still running stop calling back into it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CalreZo.Helpers;
using CalreZo.Services;
using CalreZo.ViewModels;
using MahApps.Metro.Controls;

namespace CalreZo.Windows
{
    /// <summary>Carte de modèle : titre + poids des dossiers calculé en arrière-plan.</summary>
    public sealed class TemplateCard : ObservableItem
    {
        /// <summary>
        /// One scan per template source path, in the same order; an empty list means the template
        /// has no source paths.
        /// </summary>
        private readonly List<FolderScan> _scans;

        public TemplateCard(TaskTemplate template)
        {
            Template = template;

            // Default exclusion patterns are combined with the template's extra exclusions so the
            // size matches what the task would copy.
            var filter = new ExclusionFilter(ExclusionFilter.DefaultPatterns.Concat(template.ExtraExclusions), true);
            _scans = template.SourcePaths.Select(p => FolderSizeService.Get(p, filter)).ToList();
            // Subscribed here and removed only by Detach, which the owning window must call.
            foreach (var scan in _scans) scan.Updated += OnScanUpdated;
        }

        public TaskTemplate Template { get; }

        public string Title => Template.Title;
        public string Description => Template.Description;
        public string Summary => Template.SettingsSummary;
        public MahApps.Metro.IconPacks.PackIconMaterialKind Icon => Template.Icon;

        /// <summary>Poids total des dossiers existants — calcul en arrière-plan.</summary>
        public string SizeText
        {
            get
            {
                // Reached only when the template declares no source paths.
                if (_scans.Count == 0) return Loc.T("Templates_FoldersNotFound");

                // For example, one finished scan at 3 MB and one running scan at 0 give 3 MB plus
                // "…"; the calculating text appears only while every byte count is still zero and
                // a scan is running.
                long total = _scans.Sum(s => s.Bytes);
                bool running = _scans.Any(s => s.IsRunning);
                if (running && total == 0) return Loc.T("Templates_Calculating");
                return SizeFormatter.FormatBytes(total) + (running ? "…" : "");
            }
        }

        /// <summary>
        /// Any scan update re-evaluates the whole total, not just the scan that changed.
        /// </summary>
        private void OnScanUpdated(object? sender, System.EventArgs e) => OnPropertyChanged(nameof(SizeText));

        /// <summary>Détache les événements pour ne pas fuiter quand la fenêtre se ferme en cours de scan.</summary>
        public void Detach()
        {
            foreach (var scan in _scans) scan.Updated -= OnScanUpdated;
        }
    }

    /// <summary>Assistant « Nouvelle tâche » : choix d'un modèle puis passage à l'éditeur.</summary>
    public partial class TaskTemplateWindow : MetroWindow
    {
        private readonly List<TemplateCard> _cards;

        /// <summary>Modèle choisi, ou <c>null</c> si l'utilisateur part de zéro.</summary>
        public TaskTemplate? SelectedTemplate { get; private set; }

        /// <param name="welcome"><c>true</c> → version accueil au premier lancement.</param>
        public TaskTemplateWindow(bool welcome = false)
        {
            InitializeComponent();

            // Building the cards starts every scan immediately, before the window is shown.
            _cards = TaskTemplates.GetAll().Select(t => new TemplateCard(t)).ToList();
            TemplateList.ItemsSource = _cards;

            if (welcome)
            {
                Title = Loc.T("Templates_WelcomeWindowTitle");
                TxtTitle.Text = Loc.T("Templates_WelcomeTitle");
                TxtSubtitle.Text = Loc.T("Templates_WelcomeSubtitle");
                ((TextBlock)BtnLater.Content).Text = Loc.T("Templates_Later");
            }
        }

        /// <summary>Ouvre l'assistant puis l'éditeur de tâche, dans la fenêtre de <paramref name="owner"/>.</summary>
        public static void ShowNewTaskFlow(Window owner, bool welcome = false)
        {
            var window = new TaskTemplateWindow(welcome) { Owner = owner };
            // ShowDialog gives null or false for Later or the close button, which ends the flow
            // without an editor.
            if (window.ShowDialog() != true) return;

            // The cast selects the NewTaskWindow overload that takes a BackupTask, so a null
            // choice opens an empty editor.
            Window editor = window.SelectedTemplate is { } template
                ? new NewTaskWindow(template)
                : new NewTaskWindow((Models.BackupTask?)null);
            editor.Owner = owner;
            editor.ShowDialog();
        }

        private void Template_Click(object sender, RoutedEventArgs e)
        {
            // Clicks whose Tag is not a TemplateCard are ignored and the window stays open.
            if (sender is Button { Tag: TemplateCard card })
            {
                SelectedTemplate = card.Template;
                // Setting DialogResult on a modal window closes it, and ShowDialog returns this
                // value.
                DialogResult = true;
            }
        }

        private void Custom_Click(object sender, RoutedEventArgs e)
        {
            SelectedTemplate = null;
            DialogResult = true;
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Closed runs however the window ends, so cards are detached on every path.
        /// </summary>
        private void Window_Closed(object? sender, System.EventArgs e)
        {
            foreach (var card in _cards) card.Detach();
        }
    }
}
