/*
 * View model for one math rule node on the flow canvas, wrapping an OutputChannel.MathRule that is
 * either owned by a channel or created standalone with a default rule. It listens to the rule's
 * PropertyChanged events. From them it re-raises the derived visibility and hysteresis properties,
 * rebuilds the operand index option lists through an injected provider, and calls
 * RuleChangedAction for edits that change behaviour. A snapshot of the last accepted rule state
 * lets callers roll edits back without firing that callback. Connected sources are pushed in
 * through RefreshConnectedSources, and picking an operand source calls OperandSourceChangedAction.
 * Guard flags stop refresh-driven selections from echoing back, and they defer refreshes that
 * arrive during that callback. Live results are stored per channel number by UpdateLiveResult and
 * shown in channel order, with the pending-configuration and unlinked-standalone states taking
 * precedence.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Cortex.Models;

namespace Cortex.ViewModels.IoFlow;

public sealed class MathRuleNodeViewModel : IoFlowNodeViewModel
{
   /// <summary>
   /// Called with this node and an operand type byte; its result is copied into
   /// OperandAIndexOptions or OperandBIndexOptions. The default provider returns an empty list.
   /// </summary>
   private readonly Func<MathRuleNodeViewModel, byte, IReadOnlyList<MathOperandIndexOption>> _operandIndexOptionsProvider;
   private MathConnectedSourceOption _selectedOperandASource;
   private MathConnectedSourceOption _selectedOperandBSource;
   /// <summary>
   /// Restore point for RestoreLastValidRuleState; set at the end of each constructor and again by
   /// every AcceptCurrentRuleState call.
   /// </summary>
   private MathRuleState _lastValidRuleState;
   /// <summary>
   /// True only while RestoreLastValidRuleState writes fields back, so Rule_PropertyChanged does
   /// not call RuleChangedAction for those writes.
   /// </summary>
   private bool _isRestoringRuleState;
   private bool _isLinkedToOutput;
   /// <summary>
   /// Set by MarkPendingControllerConfiguration and cleared only by ClearLiveResults; while set,
   /// the chart value is not latched and the live text shows the pending message.
   /// </summary>
   private bool _pendingControllerConfiguration;
   /// <summary>
   /// Latches LiveChartValue to the first UpdateLiveResult after a clear; later updates leave it
   /// unchanged until ClearLiveResults resets this flag.
   /// </summary>
   private bool _hasChartResult;
   /// <summary>
   /// True while ApplyConnectedSources assigns the selected sources, so the selection setters do
   /// not call ChangeOperandSource.
   /// </summary>
   private bool _refreshingConnectedSources;
   /// <summary>
   /// True while OperandSourceChangedAction runs; a RefreshConnectedSources call made in that
   /// window is posted to the UI thread instead of being applied.
   /// </summary>
   private bool _changingSelectedSource;
   /// <summary>
   /// Only the newest refresh is applied. Example: two refreshes posted during one callback get
   /// versions 3 and 4; when the first posted one runs it sees 4 and does nothing.
   /// </summary>
   private int _sourceOptionsRefreshVersion;
   /// <summary>
   /// Both dictionaries are keyed by channel number, so one rule can show results from several
   /// channels.
   /// </summary>
   private readonly Dictionary<int, string> _liveResultsByChannel = new();
   private readonly Dictionary<int, LiveEvaluationDisplay> _liveEvaluationsByChannel = new();
   private IReadOnlyList<MathConnectedSourceOption> _connectedSourceOptions = [];

   /// <summary>
   /// Standalone form: OwnerChannel stays null and RuleIndex is -1, so IsStandalone is true and the
   /// live text depends on SetLinkedToOutput.
   /// </summary>
   public MathRuleNodeViewModel(
      int logicNodeId,
      Point location,
      Func<MathRuleNodeViewModel, byte, IReadOnlyList<MathOperandIndexOption>> operandIndexOptionsProvider = null) :
      base($"Logic {logicNodeId}", location, IoFlowNodePalette.Logic)
   {
      LogicNodeId = logicNodeId;
      RuleIndex = -1;
      Rule = CreateDefaultRule();
      OperandAConnector = new IoFlowConnectorEndpoint(this, isOutput: false, operandA: true);
      OperandBConnector = new IoFlowConnectorEndpoint(this, isOutput: false, operandA: false);
      _operandIndexOptionsProvider = operandIndexOptionsProvider ?? DefaultOperandIndexOptionsProvider;
      OperandAIndexOptions = [];
      OperandBIndexOptions = [];

      // The handler is attached before the index lists are filled, and the snapshot is taken last,
      // so the rule as constructed becomes the first restore point.
      Rule.PropertyChanged += Rule_PropertyChanged;
      RefreshOperandAIndexOptions();
      RefreshOperandBIndexOptions();
      AcceptCurrentRuleState();
   }

   private static string FormatLiveValue(float value)
   {
      return MathRuntimeDisplayFormatter.FormatLiveValue(value);
   }

   public MathRuleNodeViewModel(
      OutputChannel ownerChannel,
      int ruleIndex,
      OutputChannel.MathRule rule,
      Point location,
      Func<MathRuleNodeViewModel, byte, IReadOnlyList<MathOperandIndexOption>> operandIndexOptionsProvider = null)
      : base($"CH{ownerChannel.ChannelNumber} Rule {ruleIndex + 1}", location, IoFlowNodePalette.Logic)
   {
      // Example: channel 3 with rule index 4 gives 3 * 100 + 4 + 1 = 305, which matches the "CH3
      // Rule 5" title.
      LogicNodeId = ownerChannel.ChannelNumber * 100 + ruleIndex + 1;
      OwnerChannel = ownerChannel;
      RuleIndex = ruleIndex;
      Rule = rule;
      OperandAConnector = new IoFlowConnectorEndpoint(this, isOutput: false, operandA: true);
      OperandBConnector = new IoFlowConnectorEndpoint(this, isOutput: false, operandA: false);
      _operandIndexOptionsProvider = operandIndexOptionsProvider ?? DefaultOperandIndexOptionsProvider;
      OperandAIndexOptions = [];
      OperandBIndexOptions = [];

      Rule.PropertyChanged += Rule_PropertyChanged;
      RefreshOperandAIndexOptions();
      RefreshOperandBIndexOptions();
      AcceptCurrentRuleState();
   }

   public int LogicNodeId { get; }
   public OutputChannel OwnerChannel { get; }
   public int? OwnerChannelNumber => OwnerChannel?.ChannelNumber;
   public int RuleIndex { get; }
   public bool IsStandalone => OwnerChannel == null;
   public bool IsLinkedToOutput => _isLinkedToOutput;
   public OutputChannel.MathRule Rule { get; }
   /// <summary>
   /// Casts the stored byte to the enum; a byte with no defined member prints as its number under
   /// Enum.ToString.
   /// </summary>
   public string OperationSummary => ((OutputChannel.MathOperation)Rule.Operation).ToString();
   public double? LiveChartValue { get; private set; }

   /// <summary>
   /// This is an inclusive range test on the enum's byte values, so every operation whose value
   /// lies between GREATER_THAN and LESS_EQUAL counts as supporting hysteresis.
   /// </summary>
   public bool SupportsHysteresis =>
      Rule.Operation >= (byte)OutputChannel.MathOperation.GREATER_THAN
      && Rule.Operation <= (byte)OutputChannel.MathOperation.LESS_EQUAL;
   public bool IsHysteresisConfigurationEnabled => SupportsHysteresis && Rule.IsHysteresisEnabled;
   public IoFlowConnectorEndpoint OperandAConnector { get; }
   public IoFlowConnectorEndpoint OperandBConnector { get; }

   public IReadOnlyList<MathConnectedSourceOption> ConnectedSourceOptions
   {
      get => _connectedSourceOptions;
      private set => SetProperty(ref _connectedSourceOptions, value);
   }

   /// <summary>
   /// Receives this node, true for operand A or false for operand B, and the chosen option.
   /// </summary>
   public Action<MathRuleNodeViewModel, bool, MathConnectedSourceOption> OperandSourceChangedAction { get; set; }

   public MathConnectedSourceOption SelectedOperandASource
   {
      get => _selectedOperandASource;
      set
      {
         // The change is forwarded only when the value actually changed, no refresh is assigning
         // it, and it is non-null. A null from a failed match just clears the selection.
         if (SetProperty(ref _selectedOperandASource, value) && !_refreshingConnectedSources && value != null)
         {
            ChangeOperandSource(operandA: true, value);
         }
      }
   }

   public MathConnectedSourceOption SelectedOperandBSource
   {
      get => _selectedOperandBSource;
      set
      {
         if (SetProperty(ref _selectedOperandBSource, value) && !_refreshingConnectedSources && value != null)
         {
            ChangeOperandSource(operandA: false, value);
         }
      }
   }

   /// <summary>
   /// Every call bumps the version. A call made during OperandSourceChangedAction, such as a
   /// re-entrant refresh from that callback, is deferred. An immediate call also makes any earlier
   /// posted refresh stale.
   /// </summary>
   public void RefreshConnectedSources(IReadOnlyList<MathConnectedSourceOption> sources)
   {
      int version = ++_sourceOptionsRefreshVersion;
      if (_changingSelectedSource)
      {
         Avalonia.Threading.Dispatcher.UIThread.Post(
            () =>
            {
               if (version == _sourceOptionsRefreshVersion)
               {
                  ApplyConnectedSources(sources);
               }
            });
         return;
      }

      ApplyConnectedSources(sources);
   }

   /// <summary>
   /// The finally block resets the flag even if the callback throws, so later refreshes are not
   /// deferred forever.
   /// </summary>
   private void ChangeOperandSource(bool operandA, MathConnectedSourceOption source)
   {
      _changingSelectedSource = true;
      try
      {
         OperandSourceChangedAction?.Invoke(this, operandA, source);
      }
      finally
      {
         _changingSelectedSource = false;
      }
   }

   private void ApplyConnectedSources(IReadOnlyList<MathConnectedSourceOption> sources)
   {
      _refreshingConnectedSources = true;
      try
      {
         // A Constant entry with index 0 always comes first. The list is replaced only when the
         // new sequence differs by element equality, so bindings are not given a new list with the
         // same content.
         var options = new[] { new MathConnectedSourceOption((byte)OutputChannel.MathOperandType.Constant, 0, "Constant") }
            .Concat(sources)
            .ToArray();
         if (!ConnectedSourceOptions.SequenceEqual(options))
         {
            ConnectedSourceOptions = options;
         }
         // A Constant option matches on type alone, because its index is ignored; other types must
         // also match the rule's index. If nothing matches, the selection becomes null.
         SelectedOperandASource = ConnectedSourceOptions.FirstOrDefault(
            source => source.Type == Rule.OperandAType && (source.Type == (byte)OutputChannel.MathOperandType.Constant || source.Index == Rule.OperandAIndex));
         SelectedOperandBSource = ConnectedSourceOptions.FirstOrDefault(
            source => source.Type == Rule.OperandBType && (source.Type == (byte)OutputChannel.MathOperandType.Constant || source.Index == Rule.OperandBIndex));
      }
      finally
      {
         _refreshingConnectedSources = false;
      }
   }

   public Action<MathRuleNodeViewModel> RuleChangedAction { get; set; }

   /// <summary>
   /// This is a full reset: it unlatches the chart value, ends the pending state and drops every
   /// channel's stored text.
   /// </summary>
   public void ClearLiveResults()
   {
      LiveChartValue = null;
      _hasChartResult = false;
      _pendingControllerConfiguration = false;
      _liveResultsByChannel.Clear();
      _liveEvaluationsByChannel.Clear();
      OnPropertyChanged(nameof(HasLiveResult));
      OnPropertyChanged(nameof(LiveResultText));
      OnPropertyChanged(nameof(LiveEvaluationText));
      RaiseLiveOperandPropertiesChanged();
   }

   /// <summary>
   /// Stored per-channel results are kept, but LiveResultText and the operand sections show pending
   /// text until ClearLiveResults. LiveEvaluationText does not check this flag.
   /// </summary>
   public void MarkPendingControllerConfiguration()
   {
      LiveChartValue = null;
      _pendingControllerConfiguration = true;
      OnPropertyChanged(nameof(LiveResultText));
      RaiseLiveOperandPropertiesChanged();
   }

   public void UpdateLiveResult(
      int channelNumber,
      OutputChannel.MathRule liveRule,
      bool isOutputRoot,
      byte outputMode,
      byte channelError,
      float outputRootValue,
      IReadOnlyList<string> consumerLabels,
      string evaluationText,
      string operandAText,
      string operandBText,
      DataStructures liveData = null)
   {
      // The chart takes the runtime value only when there is no error and the rule was evaluated;
      // otherwise it latches null.
      if (!_hasChartResult && !_pendingControllerConfiguration)
      {
         LiveChartValue = liveRule.RuntimeError == 0 && liveRule.IsEvaluated
            ? liveRule.RuntimeValue
            : null;
         _hasChartResult = true;
      }

      // The order is: an error goes through the formatter, then Evaluated == 0 gives "--",
      // otherwise the formatted runtime value.
      string ruleResult = liveRule.RuntimeError != 0
         ? MathRuntimeDisplayFormatter.FormatRuleError(Rule, liveRule.RuntimeError, liveData)
         : liveRule.Evaluated == 0 ? "--" : FormatLiveValue(liveRule.RuntimeValue);
      // An output-root rule with a channel error keeps the rule's own message only for the
      // "Waiting for" and inactive-signal cases. Example: channelError 5 with no rule error gives
      // "Output error 5". For a rule that is not the root, consumerLabels must be non-null; empty
      // labels and an unevaluated rule give "Rule result: --; not connected to the output".
      string summary = isOutputRoot
         ? channelError != 0
            ? liveRule.RuntimeError != 0 && ruleResult.StartsWith("Waiting for", StringComparison.Ordinal)
               ? ruleResult + "; output is held off until a frame arrives"
               : liveRule.RuntimeError != 0 && ruleResult == MathRuntimeDisplayFormatter.InactiveCanSignalMessage
                  ? ruleResult + "; output is held off until the signal is active"
                  : $"Output error {channelError}"
            : liveRule.RuntimeError == 0 && liveRule.Evaluated != 0
               ? MathRuntimeDisplayFormatter.FormatOutputEffect(outputRootValue, outputMode)
               : "Output result: " + ruleResult
         : consumerLabels.Count > 0
            ? $"Rule result: {ruleResult}; feeds {string.Join(", ", consumerLabels)} (intermediate, not directly driving output)"
            : $"Rule result: {ruleResult}; not connected to the output";
      string displayedLiveResult = $"CH{channelNumber}: {summary}";
      // Captured before the dictionary write, so the transition of HasLiveResult can be detected
      // below.
      bool hadResults = _liveResultsByChannel.Count > 0;
      bool resultChanged =
         !_liveResultsByChannel.TryGetValue(channelNumber, out var existingResult) ||
         existingResult != displayedLiveResult;

      // Record-struct equality compares all four strings, so any changed section counts as a
      // change.
      var evaluationDisplay = new LiveEvaluationDisplay(
         evaluationText,
         operandAText,
         operandBText,
         MathRuntimeDisplayFormatter.FormatRuleResult(Rule, liveRule, liveData));
      bool evaluationChanged =
         !_liveEvaluationsByChannel.TryGetValue(channelNumber, out var existingEvaluation) ||
         existingEvaluation != evaluationDisplay;

      // When the text is identical, no property notifications are raised.
      if (!resultChanged && !evaluationChanged)
      {
         return;
      }

      _liveResultsByChannel[channelNumber] = displayedLiveResult;
      _liveEvaluationsByChannel[channelNumber] = evaluationDisplay;

      // Entries are only added here, so this can only report HasLiveResult going from false to
      // true.
      if (resultChanged && hadResults != HasLiveResult)
      {
         OnPropertyChanged(nameof(HasLiveResult));
      }

      if (resultChanged)
      {
         OnPropertyChanged(nameof(LiveResultText));
      }

      if (evaluationChanged)
      {
         OnPropertyChanged(nameof(LiveEvaluationText));
         RaiseLiveOperandPropertiesChanged();
      }
   }

   /// <summary>
   /// For a standalone node the live texts depend on linkage, so they are re-raised along with
   /// IsLinkedToOutput.
   /// </summary>
   public void SetLinkedToOutput(bool value)
   {
      if (_isLinkedToOutput == value)
      {
         return;
      }

      _isLinkedToOutput = value;
      OnPropertyChanged(nameof(IsLinkedToOutput));
      OnPropertyChanged(nameof(LiveResultText));
      OnPropertyChanged(nameof(LiveEvaluationText));
      RaiseLiveOperandPropertiesChanged();
   }

   private void RaiseLiveOperandPropertiesChanged()
   {
      OnPropertyChanged(nameof(LiveOperandAText));
      OnPropertyChanged(nameof(LiveOperandBText));
      OnPropertyChanged(nameof(LiveRuleResultText));
   }

   /// <summary>
   /// Callers call this once the current rule is known to be acceptable; it becomes the next
   /// restore target.
   /// </summary>
   public void AcceptCurrentRuleState()
   {
      _lastValidRuleState = CaptureRuleState();
   }

   /// <summary>
   /// The rule still raises its own events here, so the visibility properties and index lists
   /// follow the restored values. Each operand's type is written before its index, so the option
   /// list is rebuilt for the restored type before the index is re-selected.
   /// </summary>
   public void RestoreLastValidRuleState()
   {
      _isRestoringRuleState = true;
      try
      {
         Rule.Operation = _lastValidRuleState.Operation;
         Rule.HysteresisEnabled = _lastValidRuleState.HysteresisEnabled;
         Rule.OnThreshold = _lastValidRuleState.OnThreshold;
         Rule.OffThreshold = _lastValidRuleState.OffThreshold;
         Rule.OperandAType = _lastValidRuleState.OperandAType;
         Rule.OperandAIndex = _lastValidRuleState.OperandAIndex;
         Rule.OperandAConstant = _lastValidRuleState.OperandAConstant;
         Rule.OperandBType = _lastValidRuleState.OperandBType;
         Rule.OperandBIndex = _lastValidRuleState.OperandBIndex;
         Rule.OperandBConstant = _lastValidRuleState.OperandBConstant;
      }
      finally
      {
         _isRestoringRuleState = false;
      }
   }

   public bool IsUnaryOperation => IsUnary(Rule.Operation);

   /// <summary>
   /// Exactly NOT, ABS and TOGGLE count as unary; for these, operand B is hidden.
   /// </summary>
   public static bool IsUnary(byte operation) => (OutputChannel.MathOperation)operation
      is OutputChannel.MathOperation.NOT or OutputChannel.MathOperation.ABS or OutputChannel.MathOperation.TOGGLE;

   public bool ShowOperandB => !IsUnaryOperation;
   public bool ShowOperandAConstant => Rule.OperandAType == (byte)OutputChannel.MathOperandType.Constant;
   public bool ShowOperandAIndex => Rule.OperandAType != (byte)OutputChannel.MathOperandType.Constant;
   /// <summary>
   /// Operand B's editors are shown only for binary operations, whatever OperandBType holds.
   /// </summary>
   public bool ShowOperandBConstant => ShowOperandB && Rule.OperandBType == (byte)OutputChannel.MathOperandType.Constant;
   public bool ShowOperandBIndex => ShowOperandB && Rule.OperandBType != (byte)OutputChannel.MathOperandType.Constant;

   public bool HasLiveResult => _liveResultsByChannel.Count > 0;

   /// <summary>
   /// Precedence: the pending state first, then an unlinked standalone node, then the stored
   /// results joined in ascending channel order.
   /// </summary>
   public string LiveResultText
   {
      get
      {
         if (_pendingControllerConfiguration)
         {
            return "Pending controller configuration. Save changes to apply; live result unavailable.";
         }

         if (IsStandalone && !IsLinkedToOutput)
         {
            return "Not linked to an output; this rule stays on the canvas.";
         }

         return _liveResultsByChannel.Count == 0
            ? "Live: --"
            : "Live: " + string.Join("  |  ", _liveResultsByChannel
               .OrderBy(pair => pair.Key)
               .Select(pair => pair.Value));
      }
   }

   /// <summary>
   /// Unlike LiveResultText, this does not check the pending state, so stored evaluations stay
   /// visible while pending.
   /// </summary>
   public string LiveEvaluationText
   {
      get
      {
         if (IsStandalone && !IsLinkedToOutput)
         {
            return "No output evaluation while this rule is unlinked.";
         }

         return _liveEvaluationsByChannel.Count == 0
            ? "Evaluation: --"
            : string.Join(
               "  |  ",
               _liveEvaluationsByChannel
                  .OrderBy(pair => pair.Key)
                  .Select(pair => $"CH{pair.Key}: {pair.Value.Evaluation}"));
      }
   }

   public string LiveOperandAText => FormatLiveSection(display => display.OperandA);
   public string LiveOperandBText => FormatLiveSection(display => display.OperandB);
   public string LiveRuleResultText => FormatLiveSection(display => display.Result);

   /// <summary>
   /// With one channel the text has no prefix. With several channels each line is prefixed, such as
   /// "CH1: x" then "CH2: y". Because &amp;&amp; binds tighter than ||, an empty dictionary gives
   /// "--" for any node.
   /// </summary>
   private string FormatLiveSection(Func<LiveEvaluationDisplay, string> select)
   {
      if (_pendingControllerConfiguration)
      {
         return "Pending / not applied";
      }

      if (IsStandalone && !IsLinkedToOutput || _liveEvaluationsByChannel.Count == 0)
      {
         return "--";
      }

      return string.Join(
         Environment.NewLine,
         _liveEvaluationsByChannel
            .OrderBy(pair => pair.Key)
            .Select(pair => _liveEvaluationsByChannel.Count == 1
               ? select(pair.Value)
               : $"CH{pair.Key}: {select(pair.Value)}"));
   }

   public ObservableCollection<MathOperandIndexOption> OperandAIndexOptions { get; }
   public ObservableCollection<MathOperandIndexOption> OperandBIndexOptions { get; }

   /// <summary>
   /// Writing the index raises Rule_PropertyChanged, which selects the same option again.
   /// SetProperty then returns false, which ends the loop.
   /// </summary>
   public MathOperandIndexOption SelectedOperandAIndexOption
   {
      get => _selectedOperandAIndexOption;
      set
      {
         if (!SetProperty(ref _selectedOperandAIndexOption, value) || value == null)
         {
            return;
         }

         if (Rule.OperandAIndex != value.Value)
         {
            Rule.OperandAIndex = value.Value;
         }
      }
   }

   public MathOperandIndexOption SelectedOperandBIndexOption
   {
      get => _selectedOperandBIndexOption;
      set
      {
         if (!SetProperty(ref _selectedOperandBIndexOption, value) || value == null)
         {
            return;
         }

         if (Rule.OperandBIndex != value.Value)
         {
            Rule.OperandBIndex = value.Value;
         }
      }
   }

   private MathOperandIndexOption _selectedOperandAIndexOption;
   private MathOperandIndexOption _selectedOperandBIndexOption;

   /// <summary>
   /// The existing collection instance is refilled in place, so bindings keep it. If the rule's
   /// index is not in the new list, the selection becomes null and the rule's index is left
   /// unchanged.
   /// </summary>
   private void RefreshOperandAIndexOptions()
   {
      ReplaceOptions(OperandAIndexOptions, _operandIndexOptionsProvider(this, Rule.OperandAType));
      SelectedOperandAIndexOption = OperandAIndexOptions.FirstOrDefault(option => option.Value == Rule.OperandAIndex);
   }

   private void RefreshOperandBIndexOptions()
   {
      ReplaceOptions(OperandBIndexOptions, _operandIndexOptionsProvider(this, Rule.OperandBType));
      SelectedOperandBIndexOption = OperandBIndexOptions.FirstOrDefault(option => option.Value == Rule.OperandBIndex);
   }

   /// <summary>
   /// The arguments are ignored, so without a provider both lists stay empty and both index
   /// selections are null.
   /// </summary>
   private static IReadOnlyList<MathOperandIndexOption> DefaultOperandIndexOptionsProvider(MathRuleNodeViewModel ruleNode, byte operandType)
   {
      _ = ruleNode;
      _ = operandType;
      return [];
   }

   /// <summary>
   /// The target is cleared and then refilled item by item, so observers see a reset followed by
   /// one add per option.
   /// </summary>
   private static void ReplaceOptions(
      ObservableCollection<MathOperandIndexOption> target,
      IReadOnlyList<MathOperandIndexOption> source)
   {
      target.Clear();
      foreach (MathOperandIndexOption option in source)
      {
         target.Add(option);
      }
   }

   /// <summary>
   /// Each branch re-raises only the derived properties that depend on the changed rule field.
   /// </summary>
   private void Rule_PropertyChanged(object sender, PropertyChangedEventArgs e)
   {
      if (e.PropertyName == nameof(OutputChannel.MathRule.Operation))
      {
         OnPropertyChanged(nameof(OperationSummary));
         // A change of operation also empties LiveHistory along with re-raising the dependent
         // properties.
         LiveHistory.Clear();
         OnPropertyChanged(nameof(SupportsHysteresis));
         OnPropertyChanged(nameof(IsHysteresisConfigurationEnabled));
         OnPropertyChanged(nameof(IsUnaryOperation));
         OnPropertyChanged(nameof(ShowOperandB));
         OnPropertyChanged(nameof(ShowOperandBConstant));
         OnPropertyChanged(nameof(ShowOperandBIndex));
      }

      if (e.PropertyName == nameof(OutputChannel.MathRule.HysteresisEnabled))
      {
         OnPropertyChanged(nameof(IsHysteresisConfigurationEnabled));
      }

      // A type change rebuilds that operand's index list, because the provider's options depend on
      // the type.
      if (e.PropertyName == nameof(OutputChannel.MathRule.OperandAType))
      {
         OnPropertyChanged(nameof(ShowOperandAConstant));
         OnPropertyChanged(nameof(ShowOperandAIndex));
         RefreshOperandAIndexOptions();
      }

      if (e.PropertyName == nameof(OutputChannel.MathRule.OperandAIndex))
      {
         SelectedOperandAIndexOption = OperandAIndexOptions.FirstOrDefault(option => option.Value == Rule.OperandAIndex);
      }

      if (e.PropertyName == nameof(OutputChannel.MathRule.OperandBType))
      {
         OnPropertyChanged(nameof(ShowOperandBConstant));
         OnPropertyChanged(nameof(ShowOperandBIndex));
         RefreshOperandBIndexOptions();
      }

      if (e.PropertyName == nameof(OutputChannel.MathRule.OperandBIndex))
      {
         SelectedOperandBIndexOption = OperandBIndexOptions.FirstOrDefault(option => option.Value == Rule.OperandBIndex);
      }

      // These are the same ten fields that MathRuleState snapshots. Changes to any other rule
      // property never reach RuleChangedAction.
      bool affectsRuleBehavior =
         e.PropertyName is nameof(OutputChannel.MathRule.Operation) or
            nameof(OutputChannel.MathRule.HysteresisEnabled) or
            nameof(OutputChannel.MathRule.OnThreshold) or
            nameof(OutputChannel.MathRule.OffThreshold) or
            nameof(OutputChannel.MathRule.OperandAType) or
            nameof(OutputChannel.MathRule.OperandBType) or
            nameof(OutputChannel.MathRule.OperandAIndex) or
            nameof(OutputChannel.MathRule.OperandBIndex) or
            nameof(OutputChannel.MathRule.OperandAConstant) or
            nameof(OutputChannel.MathRule.OperandBConstant);

      if (affectsRuleBehavior && !_isRestoringRuleState)
      {
         RuleChangedAction?.Invoke(this);
      }
   }

   private MathRuleState CaptureRuleState() => new(
      Rule.Operation,
      Rule.HysteresisEnabled,
      Rule.OnThreshold,
      Rule.OffThreshold,
      Rule.OperandAType,
      Rule.OperandAIndex,
      Rule.OperandAConstant,
      Rule.OperandBType,
      Rule.OperandBIndex,
      Rule.OperandBConstant);

   /// <summary>
   /// The default rule is an ADD of two Constant operands; every other field keeps its default
   /// value.
   /// </summary>
   private static OutputChannel.MathRule CreateDefaultRule() => new()
   {
      Operation = (byte)OutputChannel.MathOperation.ADD,
      OperandAType = (byte)OutputChannel.MathOperandType.Constant,
      OperandBType = (byte)OutputChannel.MathOperandType.Constant
   };

   /// <summary>
   /// Holds exactly the fields that RestoreLastValidRuleState writes back.
   /// </summary>
   private readonly record struct MathRuleState(
      byte Operation,
      byte HysteresisEnabled,
      float OnThreshold,
      float OffThreshold,
      byte OperandAType,
      byte OperandAIndex,
      float OperandAConstant,
      byte OperandBType,
      byte OperandBIndex,
      float OperandBConstant);

   /// <summary>
   /// Compared by value in UpdateLiveResult to decide whether to raise the evaluation and operand
   /// properties.
   /// </summary>
   private readonly record struct LiveEvaluationDisplay(
      string Evaluation,
      string OperandA,
      string OperandB,
      string Result);
}
