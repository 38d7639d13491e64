using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

/// <summary>
/// Outcome of an address change: the device command result plus
/// whether the change was confirmed.
/// </summary>
public readonly record struct ComTdAddressChangeResult(
    ComTdCommandResult CommandResult,
    bool Confirmed);
