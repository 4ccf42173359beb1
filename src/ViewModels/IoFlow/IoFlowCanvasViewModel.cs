/*
 * One named flow canvas with its own viewport position and zoom, which start at the default point
 * and 1.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Cortex.ViewModels.IoFlow;

public sealed partial class IoFlowCanvasViewModel : ObservableObject
{
    public IoFlowCanvasViewModel(int id, string name)
    {
        Id = id;
        _name = name;
    }

    public int Id { get; }

    private string _name;

    public string Name
    {
        get => _name;
        // A blank or whitespace name falls back to the id, for example "Canvas 4"; the constructor
        // sets the field directly, so this fallback applies only to later assignments.
        set => SetProperty(ref _name, string.IsNullOrWhiteSpace(value) ? $"Canvas {Id}" : value);
    }

    [ObservableProperty]
    private Point _viewportLocation;

    [ObservableProperty]
    private double _viewportZoom = 1d;
}
