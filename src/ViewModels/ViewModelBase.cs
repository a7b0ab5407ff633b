/*
 * Empty abstract base that gives subclasses ObservableObject change notification and adds nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SyreLia.Services;

namespace SyreLia.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
