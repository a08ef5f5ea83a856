/*
 * Code-behind for the tasks view. A menu item click copies to the clipboard a command line that
 * runs this executable with --sauvegarde and the task name, and logs the outcome.
 */
using System.Windows;
using System.Windows.Controls;
using CalreZo.Models;
using CalreZo.Services;

namespace CalreZo.Views;

public partial class TasksView : UserControl
{
    public TasksView() => InitializeComponent();

    private void CopyCommand_Click(object sender, RoutedEventArgs e)
    {
        // Clicks whose sender is not a MenuItem carrying a BackupTask are ignored.
        if (sender is not MenuItem { CommandParameter: BackupTask task }) return;
        try
        {
            // When the process path is unavailable, the bare executable name is used instead.
            string exe = Environment.ProcessPath ?? "CalreZo.exe";
            Clipboard.SetText($"\"{exe}\" --sauvegarde \"{task.Name}\"");
            Logger.Info($"[Taches] Commande copiee pour '{task.Name}'.");
        }
        catch (Exception ex)
        {
            Logger.Warning("[Taches] Copie impossible : " + ex.Message);
        }
    }
}
