/*
 * Modal dialog that asks the user to type a folder path and validates it before closing. On OK, an
 * empty path is refused, a missing folder can be created on request, and only a path that exists
 * or was just created is stored in SelectedPath, with DialogResult set to true; Cancel sets
 * DialogResult to false.
 */
using System.Windows;

namespace CalreZo.Windows;

/// <summary>
/// Boîte de dialogue personnalisée pour sélectionner un dossier
/// </summary>
public partial class FolderInputDialog : Window
{
    public string SelectedPath { get; private set; } = "";

    public FolderInputDialog(string title = "Sélection du dossier", string initialPath = "")
    {
        InitializeComponent();
        Title = title;
        TxtFolderPath.Text = initialPath;
        
        // Setting Topmost to true and then false brings the dialog in front of other windows
        // without keeping it pinned there. Selecting all the text lets typing replace the initial
        // path.
        Loaded += (s, e) =>
        {
            Activate();
            Topmost = true;
            Topmost = false;
            Focus();
            TxtFolderPath.Focus();
            TxtFolderPath.SelectAll();
        };
    }

    private void BtnOK_Click(object sender, RoutedEventArgs e)
    {
        // Because of the trim, a path made only of spaces becomes "" and is refused as empty.
        var path = TxtFolderPath.Text.Trim();
        
        if (string.IsNullOrEmpty(path))
        {
            MessageBox.Show("Veuillez entrer un chemin de dossier.", 
                "Validation", 
                MessageBoxButton.OK, 
                MessageBoxImage.Warning);
            return;
        }

        // Vérifier si le dossier existe
        if (!System.IO.Directory.Exists(path))
        {
            var result = MessageBox.Show(
                "Le dossier '" + path + "' n'existe pas. Voulez-vous le créer ?",
                "Dossier introuvable",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Answering No returns without closing, so the user can edit the path.
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    System.IO.Directory.CreateDirectory(path);
                }
                catch
                {
                    // Any exception from CreateDirectory lands here and keeps the dialog open.
                    MessageBox.Show("Impossible de créer le dossier. Vérifiez le chemin.", 
                        "Erreur", 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Error);
                    return;
                }
            }
            else
            {
                return;
            }
        }

        // SelectedPath is only set here, so after Cancel it keeps its initial "".
        SelectedPath = path;
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
