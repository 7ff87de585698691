/*
 * Presents one license activation as a read-only row. Its values are copied from the activation at
 * construction, and a disconnect command is wired to the supplied callback.
 */
using System.Windows.Input;
using TalneRo.App.Mvvm;
using TalneRo.Core.Licensing;

namespace TalneRo.App.ViewModels;

public sealed class LicenseActivationItemViewModel : ObservableObject
{
    public LicenseActivationItemViewModel(
        LicenseActivationInfo activation,
        bool isCurrentMachine,
        Func<Guid, Task> disconnect)
    {
        Id = activation.Id;
        // Falls back to the machine fingerprint when the name is blank.
        DisplayName = string.IsNullOrWhiteSpace(activation.MachineName)
            ? activation.MachineFingerprint
            : activation.MachineName;
        ApplicationCode = activation.ApplicationCode;
        // Converts to local time before formatting.
        LastSeenText = activation.LastSeenAtUtc.LocalDateTime.ToString("dd/MM/yyyy HH:mm");
        IsCurrentMachine = isCurrentMachine;
        // The can-execute check is false for the current machine, so a row cannot disconnect the
        // machine it runs on. The callback receives this row's Id.
        DisconnectCommand = new AsyncRelayCommand(() => disconnect(Id), () => !isCurrentMachine);
    }

    public Guid Id { get; }
    public string DisplayName { get; }
    public string ApplicationCode { get; }
    public string LastSeenText { get; }
    public bool IsCurrentMachine { get; }
    public ICommand DisconnectCommand { get; }
}
