/*
 * Node view model for one digital input; it holds the bound input and turns live electrical state
 * into "High", "Low" or "Unknown". AssignInput swaps the input, clears LiveHistory, retitles and
 * resets the status to "Unknown".
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using Cortex.Models;

namespace Cortex.ViewModels.IoFlow;

public sealed partial class DigitalInputNodeViewModel : IoFlowNodeViewModel
{
    [ObservableProperty]
    private string _liveStatusText;

    public DigitalInputNodeViewModel(DigitalInput input, Point location)
        : base($"Digital Input {input.InputNumber}", location, "#4DA3FF")
    {
        Input = input;
        _liveStatusText = "Unknown";
    }

    public DigitalInput Input { get; private set; }

    public void AssignInput(DigitalInput input)
    {
        LiveHistory.Clear();
        Input = input;
        Title = $"Digital Input {input.InputNumber}";
        OnPropertyChanged(nameof(Input));
        OnPropertyChanged(nameof(InputNumber));
        UpdateLiveState(null);
    }

    public int InputNumber => Input.InputNumber;

    public void UpdateLiveState(DigitalInput? liveInput)
    {
        // A null live input and a null LiveElectricalState both fall to the "Unknown" branch.
        LiveStatusText = liveInput?.LiveElectricalState switch
        {
            true => "High",
            false => "Low",
            _ => "Unknown"
        };
    }
}
