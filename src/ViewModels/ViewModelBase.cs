/*
 * Common base for view models, providing ObservableObject's property change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Avalonia.Threading;

namespace Cortex.ViewModels;

public class ViewModelBase : ObservableObject
{
}
