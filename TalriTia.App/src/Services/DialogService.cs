/*
 * Each public call reaches the screen through Show or a PromptWindow, and both ask Owner for a
 * parent at the moment of the call, so no window is kept between dialogs. The Task-returning
 * methods wait on a modal dialog and then return a task that has already finished.
 */
using System.Windows;
using TalriTia.App.Views;

namespace TalriTia.App.Services;

/// <summary>Shows the dialogs over the active window, or over the main window when none is active.</summary>
public sealed class DialogService : IDialogService
{
    /// <summary>
    /// An empty detail counts as absent; otherwise the detail follows the message after a blank
    /// line.
    /// </summary>
    public void ShowError(string title, string message, string? detail = null) =>
        Show(string.IsNullOrEmpty(detail) ? message : message + "\n\n" + detail,
            title, MessageBoxButton.OK, MessageBoxImage.Error);

    public void ShowInfo(string title, string message) =>
        Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// The label is put into the localized delete text, and only a Yes answer gives true.
    /// </summary>
    public Task<bool> ConfirmDeleteAsync(string title, string label) =>
        Task.FromResult(Show(LocalizationService.Format("Dialog.ConfirmDelete", label),
            title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes);

    public Task<string?> PromptAsync(string title, string prompt, string initial)
    {
        var window = new PromptWindow(title, prompt, initial) { Owner = Owner() };
        // Any DialogResult other than true, such as Cancel, gives null instead of the typed text.
        return Task.FromResult(window.ShowDialog() == true ? window.Answer : null);
    }

    private static MessageBoxResult Show(string text, string title, MessageBoxButton buttons, MessageBoxImage image)
    {
        // MessageBox.Show refuses a null owner, so without one the ownerless overload is used.
        var owner = Owner();
        return owner is null
            ? MessageBox.Show(text, title, buttons, image)
            : MessageBox.Show(owner, text, title, buttons, image);
    }

    /// <summary>
    /// The first active window wins. When no window is active, MainWindow is used, and outside a
    /// running App both give null.
    /// </summary>
    private static Window? Owner() =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        ?? Application.Current?.MainWindow;
}
