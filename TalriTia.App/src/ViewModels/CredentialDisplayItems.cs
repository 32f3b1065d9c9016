/*
 * Wraps data for display. RpDisplayItem turns a relying party id and name into dropdown text.
 * CredentialDisplayItem exposes a ResidentCredential's fields as strings, with a dash or a
 * localized placeholder where a field is empty.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriTia.Core.Models;
using TalriTia.App.Services;

namespace TalriTia.App.ViewModels
{
    /// <summary>
    /// Display model for the relying party identifier dropdown.
    /// </summary>
    public sealed record RpDisplayItem(string Id, string Name)
    {
        /// <summary>
        /// The all-parties entry is matched by AllRpId, ignoring case, and shows its Name if set,
        /// otherwise the localized "Cred.Rp.All" text. Any other named entry shows "Name (Id)". A
        /// blank or whitespace name leaves just the Id.
        /// </summary>
        public string Display
        {
            get
            {
                if (string.Equals(Id, CredentialsViewModel.AllRpId, StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(Name)) return Name;
                    else return LocalizationService.Get("Cred.Rp.All");
                }
                if (!string.IsNullOrWhiteSpace(Name))
                    return $"{Name} ({Id})";
                return Id;
            }
        }
        public override string ToString() => Display;
    }

    /// <summary>
    /// Display model for a Resident Credential row.
    /// </summary>
    public sealed class CredentialDisplayItem
    {
        public ResidentCredential Credential { get; }

        public string RpId       => !string.IsNullOrEmpty(Credential.RpId)        ? Credential.RpId         : "—";
        public string UserName   => !string.IsNullOrEmpty(Credential.UserName)     ? Credential.UserName      : LocalizationService.Get("Cred.NoName");
        public string DisplayName => !string.IsNullOrEmpty(Credential.DisplayName) ? Credential.DisplayName    : LocalizationService.Get("Cred.NoDisplayName");
        public string CredIdFull => Credential.CredentialId.Length > 0 ? Credential.CredentialIdHex             : "—";
        /// <summary>
        /// A null UserId makes the ?. comparison false, so the row shows a dash.
        /// </summary>
        public string UserIdFull => Credential.UserId?.Length      > 0 ? Credential.UserIdHex                   : "—";

        public CredentialDisplayItem(ResidentCredential credential)
        {
            Credential = credential;
        }
    }
}
