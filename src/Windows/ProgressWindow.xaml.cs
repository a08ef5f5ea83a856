using CalreZo.Services;

namespace CalreZo.Windows
{
    /// <summary>
    /// Fenêtre de progression avec message personnalisable.
    /// </summary>
    public partial class ProgressWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Initialise une nouvelle instance de la fenêtre de progression.
        /// </summary>
        /// <param name="message">Message à afficher. Si null, utilise le message par défaut.</param>
        public ProgressWindow(string? message = null)
        {
            InitializeComponent();

            // Only null falls back to the default text. An empty string is shown as it is.
            if (message != null)
                MessageText.Text = message;
            else
                MessageText.Text = Loc.T("Dialog_OperationInProgress");
        }
    }
}
