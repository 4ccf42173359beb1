/*
 * Pairs an output channel type with a display label as an immutable option, with both values fixed
 * at construction.
 */
using Cortex.Models;


namespace Cortex.ViewModels.IoFlow;


public sealed class OutputChannelTypeOption
{
  public OutputChannelTypeOption(OutputChannel.ChannelType channelType, string label)
  {
    ChannelType = channelType;
    Label = label;
  }


  public OutputChannel.ChannelType ChannelType { get; }


  public string Label { get; }
}
