/*
 * The shared base for view models, which inherits ObservableObject's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SpellBookCapture.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    protected ViewModelBase()
    {
    }
}
