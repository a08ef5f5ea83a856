using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using CalreZo.ViewModels;

namespace CalreZo.Views;

/// <summary>
/// Écran Restaurer : une sauvegarde (archive, fichier chiffré ou dossier) vers un dossier choisi.
/// Le mot de passe passe par le code : un PasswordBox ne se lie pas.
/// </summary>
public partial class RestoreView : UserControl
{
    public RestoreView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is RestoreViewModel old) old.PropertyChanged -= ViewModel_PropertyChanged;
            if (e.NewValue is RestoreViewModel vm) vm.PropertyChanged += ViewModel_PropertyChanged;
        };
    }

    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is RestoreViewModel vm) vm.DecryptionPassword = PasswordInput.Password;
    }

    /// <summary>Mot de passe effacé par le modèle (autre sauvegarde, réinitialisation) : le champ suit.</summary>
    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RestoreViewModel.DecryptionPassword) && sender is RestoreViewModel vm
            && PasswordInput.Password != (vm.DecryptionPassword ?? ""))
            PasswordInput.Password = vm.DecryptionPassword ?? "";
    }
}
