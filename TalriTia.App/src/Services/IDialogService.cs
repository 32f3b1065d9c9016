namespace TalriTia.App.Services;

/// <summary>Message boxes and the small prompt the ViewModels show.</summary>
public interface IDialogService
{
    /// <summary>An error box; the detail, when given, is shown below the message.</summary>
    void ShowError(string title, string message, string? detail = null);

    void ShowInfo(string title, string message);

    /// <summary>Yes/No about deleting the item named by label; true on Yes.</summary>
    Task<bool> ConfirmDeleteAsync(string title, string label);

    /// <summary>A small input window; null when cancelled.</summary>
    Task<string?> PromptAsync(string title, string prompt, string initial);
}
