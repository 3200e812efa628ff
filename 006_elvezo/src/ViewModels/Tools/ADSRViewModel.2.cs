using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using ReactiveUI;
using System.Reactive;
using elvezo.Helper;
using elvezo.Services;
using System.IO;
using Newtonsoft.Json;

namespace elvezo.ViewModels.Tools;

/// <summary>
/// ViewModel for the ADSR Modulator Pane.
/// Handles ADSR envelope parameters, filter settings and per-slot storage.
/// 
/// Singleton with value clamping; parameter changes are forwarded to the sampler service.
/// </summary>
public class ADSRViewModel : ReactiveObject
{
    private static ADSRViewModel? _instance;
    
    /// <summary>
    /// Singleton instance for global access.
    /// </summary>
    public static ADSRViewModel Instance
    {
        // Created lazily on first access with no locking, so the first access should come from the
        // UI thread.
        get => _instance ??= new ADSRViewModel();
    }

    /// <summary>
    /// Slot items must exist before the first envelope is drawn. The first slot is selected here
    /// without loading from the sampler.
    /// </summary>
    private ADSRViewModel()
    {
        ResetToDefaultsCommand = ReactiveCommand.Create(ResetToDefaults);
        InitializeSlotItems();
        UpdateEnvelopePoints();
    }

    #region Slot Items
    
    /// <summary>
    /// Slot selector items.
    /// </summary>
    public ObservableCollection<SlotItem> SlotItems { get; } = new();
    
    /// <summary>
    /// Re-entrancy guard, so a sampler update that sets parameters back on this model does not
    /// start another update.
    /// </summary>
    private bool _isUpdating = false;
    /// <summary>
    /// Stays set while a slot's values are loaded, so a selection change raised during loading does
    /// not save half-loaded values over another slot.
    /// </summary>
    private bool _isLoadingFromSlot = false;
    private SlotItem? _selectedSlotItem;

    /// <summary>
    /// Selected slot item.
    /// Saves parameters to previous slot and loads from new slot.
    /// </summary>
    public SlotItem? SelectedSlotItem
    {
        get => _selectedSlotItem;
        set
        {
            // Order matters: the outgoing slot is saved before the field changes, then the new
            // slot is loaded. Reversed, the new slot's values would be written into the old slot.
            if (_selectedSlotItem != value)
            {
                // Save current parameters before switching (only if not loading from slot)
                if (_selectedSlotItem != null && !_isLoadingFromSlot)
                {
                    SaveToSlot(_selectedSlotItem.SlotIndex);
                }
                
                this.RaiseAndSetIfChanged(ref _selectedSlotItem, value);
                
                // Load parameters from new slot
                if (value != null)
                {
                    LoadFromSlot(value.SlotIndex);
                }
            }
        }
    }
    
    #endregion

    #region Reset Command

    /// <summary>
    /// Reset all ADSR controls to defaults.
    /// </summary>
    public ReactiveCommand<Unit, Unit> ResetToDefaultsCommand { get; set; }

    /// <summary>
    /// Resets all parameters to their default values.
    /// </summary>
    public void ResetToDefaults()
    {
        // Each assignment goes through its setter, so the sampler is updated and the envelope
        // redrawn once per parameter, eleven times in all.
        AttackMs = 10.0;
        DecayMs = 100.0;
        HoldMs = 0.0;
        SustainPercent = 70.0;
        ReleaseMs = 200.0;
        AttackCurve = 50.0;
        ReleaseCurve = 50.0;
        LowPassFreqHz = 20000.0;
        LowPassResonance = 0.0;
        HighPassFreqHz = 20.0;
        HighPassResonance = 0.0;
        
        Utils.DeepLogWrite($"ADSRViewModel: Reset all parameters to defaults");
    }

    #endregion

    #region ADSR Parameters

    private double _attackMs = 10.0;
    /// <summary>
    /// Attack time in milliseconds (0-5000ms).
    /// </summary>
    public double AttackMs
    {
        get => _attackMs;
        // Out-of-range input is clamped rather than rejected; for example 6000 is stored as 5000.
        set
        {
            // Clamp to 0-5000ms
            if (value < 0) value = 0;
            if (value > 5000) value = 5000;
            
            this.RaiseAndSetIfChanged(ref _attackMs, value);
            // The envelope is redrawn even when the value did not change, because
            // RaiseAndSetIfChanged does not stop the lines that follow it.
            UpdateEnvelopePoints();
            UpdateAudioParameters();
        }
    }

    private double _decayMs = 100.0;
    /// <summary>
    /// Decay time in milliseconds (0-5000ms).
    /// </summary>
    public double DecayMs
    {
        get => _decayMs;
        set
        {
            // Clamp to 0-5000ms
            if (value < 0) value = 0;
            if (value > 5000) value = 5000;
            
            this.RaiseAndSetIfChanged(ref _decayMs, value);
            UpdateEnvelopePoints();
            UpdateAudioParameters();
        }
    }

    private double _holdMs = 0.0;
    /// <summary>
    /// Hold time in milliseconds (0-5000ms).
    /// </summary>
    public double HoldMs
    {
        get => _holdMs;
        set
        {
            // Clamp to 0-5000ms
            if (value < 0) value = 0;
            if (value > 5000) value = 5000;
            
            this.RaiseAndSetIfChanged(ref _holdMs, value);
            UpdateEnvelopePoints();
            UpdateAudioParameters();
        }
    }

    private double _sustainPercent = 70.0;
    /// <summary>
    /// Sustain level percentage (0-100%).
    /// </summary>
    public double SustainPercent
    {
        get => _sustainPercent;
        set
        {
            // Clamp to 0-100%
            if (value < 0) value = 0;
            if (value > 100) value = 100;
            
            this.RaiseAndSetIfChanged(ref _sustainPercent, value);
            UpdateEnvelopePoints();
            UpdateAudioParameters();
        }
    }

    private double _releaseMs = 200.0;
    /// <summary>
    /// Release time in milliseconds (0-5000ms).
    /// </summary>
    public double ReleaseMs
    {
        get => _releaseMs;
        set
        {
            // Clamp to 0-5000ms
            if (value < 0) value = 0;
            if (value > 5000) value = 5000;
            
            this.RaiseAndSetIfChanged(ref _releaseMs, value);
            UpdateEnvelopePoints();
            UpdateAudioParameters();
        }
    }

    private double _attackCurve = 50.0;
    /// <summary>
    /// Attack curve shape (0-100%).
    /// 50% = Linear.
    /// </summary>
    public double AttackCurve
    {
        get => _attackCurve;
        set
        {
            // Clamp to 0-100%
            if (value < 0) value = 0;
            if (value > 100) value = 100;
            
            this.RaiseAndSetIfChanged(ref _attackCurve, value);
            UpdateEnvelopePoints();
            UpdateAudioParameters();
        }
    }

    private double _releaseCurve = 50.0;
    /// <summary>
    /// Release curve shape (0-100%).
    /// 50% = Linear.
    /// </summary>
    public double ReleaseCurve
    {
        get => _releaseCurve;
        set
        {
            // Clamp to 0-100%
            if (value < 0) value = 0;
            if (value > 100) value = 100;
            
            this.RaiseAndSetIfChanged(ref _releaseCurve, value);
            UpdateEnvelopePoints();
            UpdateAudioParameters();
        }
    }

    private double _lowPassFreqHz = 20000.0;
    /// <summary>
    /// Low pass filter cutoff frequency in Hz (20-20000Hz).
    /// </summary>
    public double LowPassFreqHz
    {
        get => _lowPassFreqHz;
        set
        {
            // Clamp to 20-20000Hz
            if (value < 20) value = 20;
            if (value > 20000) value = 20000;
            
            // Filter settings do not change the envelope graph, so only the sampler is updated
            // here.
            this.RaiseAndSetIfChanged(ref _lowPassFreqHz, value);
            UpdateAudioParameters();
        }
    }

    private double _lowPassResonance = 0.0;
    /// <summary>
    /// Low pass filter resonance (0-100%).
    /// </summary>
    public double LowPassResonance
    {
        get => _lowPassResonance;
        set
        {
            // Clamp to 0-100%
            if (value < 0) value = 0;
            if (value > 100) value = 100;
            
            this.RaiseAndSetIfChanged(ref _lowPassResonance, value);
            UpdateAudioParameters();
        }
    }

    private double _highPassFreqHz = 20.0;
    /// <summary>
    /// High pass filter cutoff frequency in Hz (20-20000Hz).
    /// </summary>
    public double HighPassFreqHz
    {
        get => _highPassFreqHz;
        set
        {
            // Clamp to 20-20000Hz
            if (value < 20) value = 20;
            if (value > 20000) value = 20000;
            
            this.RaiseAndSetIfChanged(ref _highPassFreqHz, value);
            UpdateAudioParameters();
        }
    }

    private double _highPassResonance = 0.0;
    /// <summary>
    /// High pass filter resonance (0-100%).
    /// </summary>
    public double HighPassResonance
    {
        get => _highPassResonance;
        set
        {
            // Clamp to 0-100%
            if (value < 0) value = 0;
            if (value > 100) value = 100;
            
            this.RaiseAndSetIfChanged(ref _highPassResonance, value);
            UpdateAudioParameters();
        }
    }

    private bool _isPanelVisible = false;
    /// <summary>
    /// Controls panel visibility.
    /// </summary>
    public bool IsPanelVisible
    {
        get => _isPanelVisible;
        set => this.RaiseAndSetIfChanged(ref _isPanelVisible, value);
    }

    #endregion

    #region Envelope Visualization Properties

    private List<Avalonia.Point> _envelopePoints = new();
    /// <summary>
    /// Envelope visualization points for GeometryDrawing graph.
    /// Calculated from ADSR knob values.
    /// </summary>
    public List<Avalonia.Point> EnvelopePoints
    {
        get => _envelopePoints;
        private set => this.RaiseAndSetIfChanged(ref _envelopePoints, value);
    }
    
    private Avalonia.Media.Color _slotColor = Avalonia.Media.Color.FromRgb(100, 149, 237);
    /// <summary>
    /// Selected slot color from TweakerSlotItem.
    /// Used for envelope graph color.
    /// </summary>
    public Avalonia.Media.Color SlotColor
    {
        get => _slotColor;
        set
        {
            this.RaiseAndSetIfChanged(ref _slotColor, value);
            this.RaisePropertyChanged(nameof(SlotColorBrush));
        }
    }
    
    /// <summary>
    /// Brightened slot color for line rendering (1.4x brighter).
    /// </summary>
    public IBrush SlotColorBrush => new SolidColorBrush(BrightenColor(SlotColor, 1.4), 1.0);
    
    /// <summary>
    /// Brightens a color by a given factor.
    /// </summary>
    private static Avalonia.Media.Color BrightenColor(Avalonia.Media.Color color, double factor)
    {
        int r = (int)Math.Min(255, color.R * factor);
        int g = (int)Math.Min(255, color.G * factor);
        int b = (int)Math.Min(255, color.B * factor);
        return Avalonia.Media.Color.FromRgb((byte)r, (byte)g, (byte)b);
    }

    #endregion

    #region Update Methods

    /// <summary>
    /// Slot selector item class.
    /// </summary>
    public class SlotItem
    {
        public int SlotIndex { get; set; }
        public string DisplayName { get; set; } = "";

        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// Initializes slot items.
    /// </summary>
    private void InitializeSlotItems()
    {
        SlotItems.Clear();
        // Eight slots with 0-based SlotIndex values and 1-based display names, "Slot 1" to "Slot
        // 8".
        for (int i = 0; i < 8; i++)
        {
            SlotItems.Add(new SlotItem
            {
                SlotIndex = i,
                DisplayName = $"Slot {i + 1}"
            });
        }
        
        // Select first slot by default
        if (SlotItems.Count > 0)
        {
            // The backing field is set directly, which skips the save and load in SelectedSlotItem
            // while the sampler may not exist yet.
            _selectedSlotItem = SlotItems[0];
        }
    }
    
    /// <summary>
    /// Refreshes slot names to show loaded files.
    /// </summary>
    public void RefreshSlotNames()
    {
        if (SamplerService.Instance == null) return;
        
        // DisplayName does not raise change notifications, so a renamed item is replaced in the
        // collection, which asks views to refresh. The selection is then moved to the new item.
        int selectedIndex = _selectedSlotItem != null ? SlotItems.IndexOf(_selectedSlotItem) : -1;
        for (int i = 0; i < SlotItems.Count && i < 8; i++)
        {
            var slot = SamplerService.Instance.GetSlot(i);
            string name;
            if (slot != null && !string.IsNullOrEmpty(slot.FilePath))
            {
                name = $"Slot {i + 1}: {slot.FileName}";
            }
            else
            {
                name = $"Slot {i + 1}";
            }
            if (SlotItems[i].DisplayName != name)
            {
                SlotItems[i] = new SlotItem { SlotIndex = SlotItems[i].SlotIndex, DisplayName = name };
            }
        }
        if (selectedIndex >= 0 && _selectedSlotItem != SlotItems[selectedIndex])
        {
            _selectedSlotItem = SlotItems[selectedIndex];
            this.RaisePropertyChanged(nameof(SelectedSlotItem));
        }
        this.RaisePropertyChanged(nameof(SlotItems));
    }

    /// <summary>
    /// Updates audio parameters in real-time.
    /// </summary>
    private void UpdateAudioParameters()
    {
        // Returns early when the sampler is missing or disabled. Changes made then stay only in
        // this model until the next update or SaveToSlot.
        if (_isUpdating) return;
        
        // Check if audio parameter updates are enabled
        if (SamplerService.Instance == null || !SamplerService.Instance.IsEnabled)
            return;

        try
        {
            _isUpdating = true;

            // Call centralized audio parameter update method in SamplerService
            SamplerService.Instance.UpdateAudioParameters();
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"ADSRViewModel: Error updating audio parameters - {ex.Message}");
        }
        finally
        {
            _isUpdating = false;
        }
    }

    /// <summary>
    /// Triggers envelope visualization update.
    /// Note: Audio parameter updates are handled separately in UpdateAudioParameters().
    /// </summary>
    public void UpdateEnvelopePoints()
    {
        // Calculate envelope visualization points for graph
        var newPoints = new List<Avalonia.Point>();
        
        // Calculate total time for normalization
        double totalTime = AttackMs + HoldMs + DecayMs + 100.0 + ReleaseMs; // 100ms sustain period
        // The fixed 100 ms keeps this total at 100 or more, so the floor of 1 is never reached
        // today.
        if (totalTime < 1.0) totalTime = 1.0; // Avoid division by zero
        
        // Start at zero level (X=0, Y=1)
        newPoints.Add(new Avalonia.Point(0.0, 1.0));
        
        // Attack phase (0 to 1)
        double attackNormalizedTime = AttackMs / totalTime;
        int attackPoints = 20;
        // Y is inverted for drawing: 1 is silence and 0 is full level. The attack has 21 points,
        // from t = 0 to t = 1 inclusive.
        for (int i = 0; i <= attackPoints; i++)
        {
            double t = (double)i / attackPoints;
            double x = t * attackNormalizedTime;
            double curvedValue = ApplyCurve(t, AttackCurve);
            double y = 1.0 - curvedValue; // Invert for display (0 at top, 1 at bottom)
            newPoints.Add(new Avalonia.Point(x, y));
        }
        
        // Hold phase (constant at 1)
        if (HoldMs > 0)
        {
            // Hold is drawn at full level. With zero hold, this point is left out and decay starts
            // straight from the attack peak.
            double holdX = (AttackMs + HoldMs) / totalTime;
            newPoints.Add(new Avalonia.Point(holdX, 0.0));
        }
        
        // Decay phase (1 to sustain level)
        double decayEndX = (AttackMs + HoldMs + DecayMs) / totalTime;
        // For example, sustain at 70% gives y = 0.3.
        double sustainLevel = 1.0 - (SustainPercent / 100.0);
        newPoints.Add(new Avalonia.Point(decayEndX, sustainLevel));
        
        // Sustain phase (constant at sustain level)
        double sustainEndX = (AttackMs + HoldMs + DecayMs + 100.0) / totalTime;
        newPoints.Add(new Avalonia.Point(sustainEndX, sustainLevel));
        
        // Release phase (sustain level to 0)
        if (ReleaseMs > 0)
        {
            int releasePoints = 20;
            // Starts at i = 1 because the sustain end point already marks t = 0. With the default
            // curve at 50, the last point reaches y = 1, which is silence.
            for (int i = 1; i <= releasePoints; i++)
            {
                double t = (double)i / releasePoints;
                double x = sustainEndX + (t * ReleaseMs / totalTime);
                double curvedValue = ApplyCurve(t, ReleaseCurve);
                double y = sustainLevel + ((1.0 - sustainLevel) * curvedValue);
                newPoints.Add(new Avalonia.Point(x, y));
            }
        }
        
        // A new list is assigned rather than the old one mutated, so the property change is raised
        // and the graph redraws.
        EnvelopePoints = newPoints;
        Utils.DeepLogWrite($"ADSRViewModel: Updated envelope points, count={newPoints.Count}");
    }

    /// <summary>
    /// Handles real-time knob value changes for visualization.
    /// </summary>
    public void OnKnobChanged(string parameterName, double newValue)
    {
        Utils.DeepLogWrite($"ADSRViewModel: Knob changed - {parameterName} = {newValue:F2}");
    }

    /// <summary>
    /// Handles envelope visualization drag interactions.
    /// </summary>
    /// <param name="pointIndex">Index of dragged point (0=Attack, 1=Decay, 2=Sustain, 3=Release).</param>
    /// <param name="newX">New X position in normalized coordinates (0-1).</param>
    /// <param name="newY">New Y position in normalized coordinates (0-1).</param>
    public void OnEnvelopeDragPoint(int pointIndex, double newX, double newY)
    {
        Utils.DeepLogWrite($"ADSRViewModel: Envelope point {pointIndex} dragged to X={newX:F3}, Y={newY:F3}");
    }

    /// <summary>
    /// Loads ADSR parameters from a sampler slot.
    /// </summary>
    public void LoadFromSlot(int slotIndex)
    {
        // Returns with no change when the sampler or slot is missing, so the previous slot's
        // values stay on display under the new selection.
        if (SamplerService.Instance == null)
            return;
            
        var slot = SamplerService.Instance.GetSlot(slotIndex);
        if (slot == null)
            return;
            
        try
        {
            _isLoadingFromSlot = true;
            
            // Load ADSR parameters from slot
            _attackMs = slot.AttackMs;
            _decayMs = slot.DecayMs;
            _holdMs = slot.HoldMs;
            _sustainPercent = slot.SustainPercent;
            _releaseMs = slot.ReleaseMs;
            _attackCurve = slot.AttackCurve;
            _releaseCurve = slot.ReleaseCurve;
            _lowPassFreqHz = slot.LowPassFreqHz;
            _lowPassResonance = slot.LowPassResonance;
            _highPassFreqHz = slot.HighPassFreqHz;
            _highPassResonance = slot.HighPassResonance;
            
            // Update slot color from TweakerRoot based on slot index
            UpdateSlotColor(slotIndex);
            
            // Raise property change notifications
            this.RaisePropertyChanged(nameof(AttackMs));
            this.RaisePropertyChanged(nameof(DecayMs));
            this.RaisePropertyChanged(nameof(HoldMs));
            this.RaisePropertyChanged(nameof(SustainPercent));
            this.RaisePropertyChanged(nameof(ReleaseMs));
            this.RaisePropertyChanged(nameof(AttackCurve));
            this.RaisePropertyChanged(nameof(ReleaseCurve));
            this.RaisePropertyChanged(nameof(LowPassFreqHz));
            this.RaisePropertyChanged(nameof(LowPassResonance));
            this.RaisePropertyChanged(nameof(HighPassFreqHz));
            this.RaisePropertyChanged(nameof(HighPassResonance));
            
            // Update visualization
            UpdateEnvelopePoints();
            
            Utils.DeepLogWrite($"ADSRViewModel: Loaded parameters from slot {slotIndex}");
        }
        finally
        {
            _isLoadingFromSlot = false;
        }
    }
    
    /// <summary>
    /// Updates slot color from TweakerRoot slot based on slot index.
    /// </summary>
    private void UpdateSlotColor(int slotIndex)
    {
        // Counts only TweakerSlotItem children, so other node types among the children do not
        // shift the index. When no match is found, the previous color stays.
        if (elvezo.Models.NodeTree.TweakerRoot.Instance == null)
            return;
        
        // Find TweakerSlotItem at the specified index
        int currentIndex = 0;
        foreach (var child in elvezo.Models.NodeTree.TweakerRoot.Instance.Children)
        {
            if (child is elvezo.Models.NodeTree.TweakerSlotItem tweakerSlot)
            {
                if (currentIndex == slotIndex)
                {
                    SlotColor = tweakerSlot.SlotColor;
                    Utils.DeepLogWrite($"ADSRViewModel: Updated slot color for slot {slotIndex}");
                    break;
                }
                currentIndex++;
            }
        }
    }

    /// <summary>
    /// Saves current ADSR parameters to a sampler slot.
    /// </summary>
    public void SaveToSlot(int slotIndex)
    {
        if (SamplerService.Instance == null)
            return;
            
        var slot = SamplerService.Instance.GetSlot(slotIndex);
        if (slot == null)
            return;
            
        // Save ADSR parameters to slot
        slot.AttackMs = AttackMs;
        slot.DecayMs = DecayMs;
        slot.HoldMs = HoldMs;
        slot.SustainPercent = SustainPercent;
        slot.ReleaseMs = ReleaseMs;
        slot.AttackCurve = AttackCurve;
        slot.ReleaseCurve = ReleaseCurve;
        slot.LowPassFreqHz = LowPassFreqHz;
        slot.LowPassResonance = LowPassResonance;
        slot.HighPassFreqHz = HighPassFreqHz;
        slot.HighPassResonance = HighPassResonance;
        
        Utils.DeepLogWrite($"ADSRViewModel: Saved parameters to slot {slotIndex}");
    }
    
    /// <summary>
    /// Selects a slot and loads its parameters.
    /// </summary>
    /// <param name="slotIndex">Slot index (0-based).</param>
    public void SelectSlot(int slotIndex)
    {
        // Out-of-range indexes are ignored. Reselecting the current slot changes nothing and does
        // not reload it.
        if (slotIndex < 0 || slotIndex >= SlotItems.Count) return;
        
        SelectedSlotItem = SlotItems[slotIndex];
        Utils.DeepLogWrite($"ADSRViewModel: Selected slot {slotIndex}");
    }

    #endregion

    #region Curve Calculation

    /// <summary>
    /// Applies curve shape to time progression.
    /// Below 50% = power curve with exponent above 1 (slower initially)
    /// 50% = Linear (neutral)
    /// Above 50% = power curve with exponent below 1 (faster initially)
    /// </summary>
    /// <param name="linearT">Linear time progression (0-1).</param>
    /// <param name="curveAmount">Curve amount (0-100%).</param>
    /// <returns>Curved time progression (0-1).</returns>
    private double ApplyCurve(double linearT, double curveAmount)
    {
        // 50% = linear (no curve)
        
        if (Math.Abs(curveAmount - 50.0) < 0.01)
        {
            return linearT;
        }
        else if (curveAmount < 50.0)
        {
            // Less than 50% = slower initially
            double exponent = 1.0 + (50.0 - curveAmount) / 50.0 * 3.0; // Max exponent = 4.0
            return Math.Pow(linearT, exponent);
        }
        else
        {
            // Greater than 50% = faster initially
            double exponent = 1.0 / (1.0 + (curveAmount - 50.0) / 50.0 * 3.0); // Min exponent = 0.25
            return Math.Pow(linearT, exponent);
        }
    }

    #endregion
}
