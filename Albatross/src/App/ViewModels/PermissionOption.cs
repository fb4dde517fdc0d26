/*
 * Wraps a security permission as a selectable item whose IsSelected changes raise property
 * notifications, and exposes the permission's key for binding.
 */
using Albatross.App.Mvvm;
using Albatross.Core.Security;

namespace Albatross.App.ViewModels;

public sealed class PermissionOption : ObservableObject
{
    private bool _isSelected;

    public PermissionOption(Permission permission)
    {
        Permission = permission;
    }

    public Permission Permission { get; }

    public string Key => Permission.Key;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
