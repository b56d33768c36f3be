/*
 * Renders a dropdown color picker and keeps one current color, _value, in step with several ways
 * of editing it: dragging on a white and black gradient pane, a hue slider, a preset grid, an
 * eyedropper tool, and RGB, CMY, HSL or HEX inputs. Most edits end in SetColor. It stores the
 * color and, when the color changed and did not come from the pane itself, recomputes the pane's
 * base hue color and the selector position. It then raises OnColorCommit or OnSelectedColorChange
 * with the hex string, depending on the _commitChange flag. Typed, grid and eyedropper edits raise
 * a change event followed by an explicit commit, while pane drags commit only on pointer release.
 * Identifiers listed in inputIdentifiers switch the picker to a gradient variant with a 0–99 CMY
 * scale and raised input minimums.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElmeVio.Data.Settings;
using ElmeVio.Data;
using ElmeVio.Interfaces;
using PointerEventArgs = Microsoft.AspNetCore.Components.Web.PointerEventArgs;

namespace ElmeVio.Components.HUBColorPicker
{
    /// <summary>
    /// Implements IDisposable only to detach its handler from the eyedropper tool's event.
    /// </summary>
    public class HUBColorPicker : ComponentBase, IDisposable
    {
        #region Color Picker Parameters

        /// <summary>
        /// Optional: every use checks for null, so the picker still works when no IEyeDropperTool
        /// is available.
        /// </summary>
        [Inject] private IEyeDropperTool? _eyeDropperTool { get; set; }

        /// <summary>
        /// Raised by SetColor whenever no commit is pending: on pointer press, throttled drags and
        /// slider input, and as the first of two events for typed, grid and eyedropper edits.
        /// </summary>
        [Parameter]
        public EventCallback<ChangeEventArgs> OnSelectedColorChange { get; set; }

        /// <summary>
        /// Raised on pointer release and slider release, and by TriggerColorCommit after typed,
        /// grid and eyedropper edits; SetColorFromDesign never raises it.
        /// </summary>
        [Parameter]
        public EventCallback<ChangeEventArgs> OnColorCommit { get; set; }

        [Parameter]
        public string Identifier
        {
            get => _identifier;
            // Setting the identifier re-evaluates gradient membership, so _gradientPicker follows
            // the current Identifier and not only its first value.
            set
            {
                _identifier = value;
                _gradientPicker = AdjustmentForGradients();
            }
        }

        /// <summary>
        /// Two-way bindable together with SelectedColorPickerModeChanged; ChangeMode writes this
        /// property itself and then raises the callback.
        /// </summary>
        [Parameter]
        public ColorPickerMode SelectedColorPickerMode { get; set; } = new();

        [Parameter]
        public EventCallback<ColorPickerMode> SelectedColorPickerModeChanged { get; set; }

        /// <summary>
        /// Not a parameter; every write goes through SetColor and so raises one of the two color
        /// callbacks, while a read returns the stored color directly.
        /// </summary>
        public ColorPickerColor Value
        {
            get => _value;
            set => SetColor(value);
        }

        #endregion

        #region Color Picker Fields

        /// <summary>
        /// The current color; SetColorFromDesign writes this field directly so that no callback
        /// fires.
        /// </summary>
        private ColorPickerColor _value;

        /// <summary>
        /// Fully saturated color of the current hue, painted under the white and black overlays; it
        /// keeps its own hue even while _value is gray or black.
        /// </summary>
        private ColorPickerColor _baseColor;

        /// <summary>
        /// Max attribute of the CMY inputs; rendering lowers it to 99 for gradient pickers.
        /// </summary>
        private double _CMYMax = 100;

        /// <summary>
        /// Pane height in pixels; it must match the 150px pane height in ColorPickerStyle, because
        /// y offsets are turned into darkness against it.
        /// </summary>
        private const double _maxY = 150;

        /// <summary>
        /// Pane width in pixels; it must match the 230px pane width in ColorPickerStyle, because x
        /// offsets are turned into whiteness against it.
        /// </summary>
        private const double _maxX = 230;

        private const double _selectorSize = 20;

        /// <summary>
        /// Min attribute of the number inputs; rendering raises it to 1 in RGB and HSL modes for
        /// gradient pickers.
        /// </summary>
        private double _minimum = 0;

        /// <summary>
        /// Selector position in pane pixels, with the origin at the top left: x runs from white (0)
        /// toward the base color (230), and y from full brightness (0) to black (150).
        /// </summary>
        private double _selectorX = 0;

        private double _selectorY = 0;

        /// <summary>
        /// Tells SetColor to leave the selector and base color alone; see
        /// UpdateColorBaseOnSelection.
        /// </summary>
        private bool _skipFeedback = false;

        /// <summary>
        /// A new GUID for each instance keeps the overlay's id unique when several pickers share a
        /// page.
        /// </summary>
        private readonly string _idForSelector = Guid.NewGuid().ToString();

        /// <summary>
        /// Limits how often pointer moves become color updates.
        /// </summary>
        private ThrottleDispatcher _throttleDispatcher;

        /// <summary>
        /// Read and cleared by SetColor to choose which callback fires. It is set true only on
        /// pointer release and on a slider commit that leaves the hue unchanged.
        /// </summary>
        private bool _commitChange = false;

        private string _identifier = string.Empty;

        // Set of identifiers for input tags seen on design page
        private HashSet<string> inputIdentifiers = new HashSet<string>
        {
            "bg-gradient-color-input-a",
            "bg-gradient-color-input-b",
            "bg-radial-color-input-a",
            "bg-radial-color-input-b",
            "shape-gradient-color-input-a",
            "shape-gradient-color-input-b",
            "shape-radial-color-input-a",
            "shape-radial-color-input-b"
         };

        /// <summary>
        /// Cached result of AdjustmentForGradients, refreshed by the Identifier setter.
        /// </summary>
        private bool _gradientPicker = false;

        #endregion

        #region Constructor

        /// <summary>
        /// Initialize color picker w/ default values
        /// </summary>
        public HUBColorPicker()
        {
            _baseColor = new ColorPickerColor(255, 255, 255, 255); // Start with white as base color in selector
            _value = new ColorPickerColor(255, 255, 255, 255);     // White as value, user will pick new color
            _throttleDispatcher = new ThrottleDispatcher(100);

            // The initial selector comes from white: every key yields a = b = 255, so y is 0 and x
            // is 0, which puts the selector at the top left.
            UpdateBaseColor();
            UpdateColorSelectorBasedOnRgb();
        }

        #endregion

        #region Component Lifecycle

        /// <summary>
        /// Let the design page set the color by inputting a RGB string. This does not trigger OnColorCommit / OnSelectColorChange
        /// </summary>
        /// <param name="rgbColor"></param>
        public void SetColorFromDesign(string rgbColor)
        {
            try
            {
                // The string comparison is ordinal and case-sensitive, so the same color in
                // different letter case is applied again; gradient pickers apply even an identical
                // string again.
                if (this.HexValueString == rgbColor && !AdjustmentForGradients())
                {
                    return;
                }
                else
                {
                    // In gradient pickers, pure black from the design page is replaced by #010101
                    // before parsing.
                    if (AdjustmentForGradients() && rgbColor == "#000000")
                    {
                        rgbColor = "#010101";
                    }
                    // If parsing throws, the catch below swallows the exception before any field
                    // changes, so the picker keeps its old color.
                    var colorFromString = new ColorPickerColor(rgbColor);
                    this._value = colorFromString;
                    // Both overlays are derived again here by hand, because SetColor's update path
                    // is bypassed.
                    this.UpdateBaseColor();
                    this.UpdateColorSelectorBasedOnRgb();
                    // A direct method call gets no automatic rerender the way component event
                    // handlers do, so this requests one.
                    this.StateHasChanged();
                }
            }
            catch (Exception)
            {
                // Cannot parse color
            }
        }

        /// <summary>
        /// Change color mode to next mode
        /// </summary>
        private void ChangeMode()
        {
            // Cycles RGB → CMY → HSL → HEX → RGB; an unknown mode falls back to RGB.
            switch (this.SelectedColorPickerMode)
            {
                case ColorPickerMode.RGB:
                    this.SelectedColorPickerMode = ColorPickerMode.CMY;
                    break;

                case ColorPickerMode.CMY:
                    this.SelectedColorPickerMode = ColorPickerMode.HSL;
                    break;

                case ColorPickerMode.HSL:
                    this.SelectedColorPickerMode = ColorPickerMode.HEX;
                    break;

                case ColorPickerMode.HEX:
                    this.SelectedColorPickerMode = ColorPickerMode.RGB;
                    break;

                default:
                    this.SelectedColorPickerMode = ColorPickerMode.RGB;
                    break;
            }
            // The new mode is stored as PreferredColorPickerMode and saved before the parent is
            // notified.
            HubSettings settings = SettingsManager.Current;
            settings.PreferredColorPickerMode = this.SelectedColorPickerMode;
            SettingsManager.SaveSettings(settings);
            this.SelectedColorPickerModeChanged.InvokeAsync(this.SelectedColorPickerMode);
            this.StateHasChanged();
        }

        /// <summary>
        /// Set internal color and update color properties
        /// </summary>
        /// <param name="value"></param>
        private void SetColor(ColorPickerColor value)
        {
            if (value == null)
            {
                return;
            }

            // Both comparisons need the previous color, so they run before _value is replaced; a
            // change in either one refreshes the overlays.
            var valueChanged = value != _value;
            var hslChanged = value.HslChanged(_value);

            var updateColorPickerBasedOnNewValue = valueChanged || hslChanged;

            _value = value;

            // Update color in color picker overlays
            if (updateColorPickerBasedOnNewValue && !this._skipFeedback)
            {
                // Skipped while the pane drives the color, so the selector stays under the
                // pointer.
                this.UpdateBaseColor();
                this.UpdateColorSelectorBasedOnRgb();
            }

            // A callback is raised even when the color did not change, so assigning the same color
            // again still notifies the parent.
            var changeEventargs = new ChangeEventArgs() { Value = _value.ToString(HUBColorOutputFormats.Hex) };
            // A pending commit is used up here, so one pointer release or slider commit yields one
            // OnColorCommit; otherwise the change callback fires.
            if (this._commitChange)
            {
                this.OnColorCommit.InvokeAsync(changeEventargs);
                this._commitChange = false;
            }
            else
            {
                this.OnSelectedColorChange.InvokeAsync(changeEventargs);
            }
        }

        #endregion

        #region Color Overlay

        /// <summary>
        /// Maps a full rainbow range to base color
        /// </summary>
        private void UpdateBaseColor()
        {
            // Splits H into six 60-degree sectors. For example, H = 90 gives side 1 and remainder
            // 30, halfway through its sector, and sector 1 gives red of 255 minus the mapped
            // value, green 255 and blue 0.
            var side = (int)_value.H / 60;

            if (side == 6)
            {
                side = 5; //H value 360 maps to 6, but we dont have range of 7, so resolve to 5. (since H is recalculated, no value will be nonRGB false 7)
            }

            // Remainder value
            var remainder = (int)_value.H - (side * 60);

            // Map the % of total degree to RGB scale
            var map = (int)MathExtensions.Map(0, 60, 0, 255, remainder);

            (Func<int, int> r, Func<int, int> g, Func<int, int> b, _) = _rgbToHueMapper[side];

            // Alpha is fixed at 255, and the S and L of _value are ignored, so the pane shows the
            // pure hue: one channel at 255, one at 0 and one between them.
            _baseColor = new ColorPickerColor(r(map), g(map), b(map), 255);
        }

        /// <summary>
        /// Trigger event for the final commit of the color.
        /// </summary>
        private void TriggerColorCommit()
        {
            // Clears any pending commit flag first, so a later SetColor does not send a second
            // commit; callers that assign Value first therefore send a change event followed by
            // this commit.
            var changeEventargs = new ChangeEventArgs() { Value = _value.ToString(HUBColorOutputFormats.Hex) };
            this._commitChange = false;
            this.OnColorCommit.InvokeAsync(changeEventargs);
        }

        #endregion

        #region Color Overlay Pointer Events

        /// <summary>
        /// Setup for moving, registering and updating the selector overlay.
        /// This block would fire multiple change events without throttling.
        /// </summary>
        /// <param name="e"></param>
        private void OnColorOverlayMouseDown(PointerEventArgs e)
        {
            // Clearing the flag makes this press raise OnSelectedColorChange rather than a commit.
            this._commitChange = false;
            this.SetSelectorBasedOnPointerEvents(e, true);
            this.UpdateColorBaseOnSelection();
        }

        /// <summary>
        /// Setup for the final registering of the selector overlay.
        /// Always triggers the on change event, as final component state change.
        /// </summary>
        /// <param name="e"></param>
        private void OnColorOverlayMouseUp(PointerEventArgs e)
        {
            // Setting the flag makes SetColor, reached through UpdateColorBaseOnSelection, raise
            // OnColorCommit for the release position.
            this._commitChange = true;
            this.SetSelectorBasedOnPointerEvents(e, true);
            this.UpdateColorBaseOnSelection();
        }

        /// <summary>
        /// Setup for moving and updating the selector overlay
        /// </summary>
        /// <param name="e"></param>
        private async Task OnPointerMove(PointerEventArgs e)
        {
            // Buttons is a bit mask; a value of exactly 1 means only the primary button is held,
            // so hover moves and other button combinations are ignored.
            var buttonPressed = e.Buttons == 1;
            if (buttonPressed)
            {
                this._commitChange = false;
                // The selector moves on every event, while the color update goes through the
                // throttle dispatcher and InvokeAsync, so it runs on the component's
                // synchronization context.
                this.SetSelectorBasedOnPointerEvents(e, true);
                await this._throttleDispatcher.ThrottleAsync(() => this.InvokeAsync(this.UpdateColorBaseOnSelection));
            }
        }

        /// <summary>
        /// Update color value. This triggers a render and callback.
        /// Value property calls SetColor
        /// </summary>
        private void UpdateColorBaseOnSelection()
        {
            // Despite its name, whitePercent grows as the color moves away from white. Example:
            // base (255,0,0) at selector (115,75) gives whitePercent 0.5 and (255,128,128);
            // blackPercent 0.5 then gives 127.5, 64 and 64, and the byte casts truncate this to
            // (127,64,64).
            double whitePercent = this._selectorX / _maxX; // Percent of overlay white

            var nW_R = 255 - (int)((255 - _baseColor.R) * whitePercent);
            var nW_G = 255 - (int)((255 - _baseColor.G) * whitePercent);
            var nW_B = 255 - (int)((255 - _baseColor.B) * whitePercent);

            double blackPercent = 1 - (_selectorY / _maxY); // Percent of overlay black

            var R = nW_R * blackPercent;
            var G = nW_G * blackPercent;
            var B = nW_B * blackPercent;

            // The flag brackets the assignment so SetColor does not overwrite the pointer-derived
            // selector and base color with values derived again from the truncated RGB.
            this._skipFeedback = true;
            Value = new ColorPickerColor((byte)R, (byte)G, (byte)B, _value);
            this._skipFeedback = false;
        }

        #endregion

        #region Color Selector (Color picker circle)

        /// <summary>
        /// Keep color selector in bounds of the picker overlay. Bound checking.
        /// </summary>
        /// <param name="e"></param>
        /// <param name="offsetIsAbsolute"></param>
        private void SetSelectorBasedOnPointerEvents(PointerEventArgs e, bool offsetIsAbsolute)
        {
            // Every caller passes true, so the pointer's offset inside the overlay becomes the
            // position directly; the other branch adds the offset, less 10, to the current
            // position. EnsureRange limits each axis by the pane's width or height.
            _selectorX = (offsetIsAbsolute ? e.OffsetX : (e.OffsetX - 10) + _selectorX).EnsureRange(_maxX);
            _selectorY = (offsetIsAbsolute ? e.OffsetY : (e.OffsetY - 10) + _selectorY).EnsureRange(_maxY);
        }

        /// <summary>
        /// Update transform location of JS background element
        /// </summary>
        /// <returns></returns>
        private string GetSelectorLocation()
        {
            var x = Math.Round(_selectorX, 2);
            var y = Math.Round(_selectorY, 2);
            // The invariant culture keeps '.' as the decimal separator, since a culture writing
            // "12,5px" would yield invalid CSS. The CSS top and left of -10px center the 20px
            // selector on this point.
            return $"translate({x.ToString(System.Globalization.CultureInfo.InvariantCulture)}px, {y.ToString(System.Globalization.CultureInfo.InvariantCulture)}px);";
        }

        /// <summary>
        /// Update color selector overlay based on RGB
        /// </summary>
        private void UpdateColorSelectorBasedOnRgb()
        {
            // Reverses UpdateColorBaseOnSelection. Hue scaled to 0–1530 (six sectors of 255) picks
            // the sector, whose key names the channel that is full in the pure hue (a, which sets
            // brightness) and the one that is zero (b, which sets whiteness).
            var normalizeHue = this._value.H;
            var remapForWhiteSelection = (int)MathExtensions.Map(0, 360, 0, 1530, normalizeHue);
            var side = remapForWhiteSelection / 255;

            if (side == 6)
            {
                side = 5;
            }
            (_, _, _, string key) = _rgbToHueMapper[side];

            (var a, var b) = key switch
            {
                "rb" => ((int)_value.R, (int)_value.B),
                "rg" => ((int)_value.R, (int)_value.G),
                "gb" => ((int)_value.G, (int)_value.B),
                "gr" => ((int)_value.G, (int)_value.R),
                "br" => ((int)_value.B, (int)_value.R),
                "bg" => ((int)_value.B, (int)_value.G),
                _ => (255, 255)
            };

            // y depends on how far a falls below 255: a = 255 puts the selector at the top, and a
            // = 0 puts it at the bottom.
            var rgbAsBlack = 255 - a;

            var percentageOfColor = ((double)a) / 255;

            _selectorY = MathExtensions.Map(0, 255, 0, _maxY, rgbAsBlack);

            // Black (a = 0) has no defined whiteness, so x goes to 0 and the division below is
            // never reached.
            if (percentageOfColor == 0)
            {
                _selectorX = 0;
                return;
            }

            // Dividing b by the brightness fraction undoes the black scaling. Example: (127,64,64)
            // in sector 0 gives a = 127, b = 64, a fraction near 0.498, remaining near 128.5,
            // whiteValue near 0.496 and x near 114, close to the 115 that produced it.
            var remainingPossibleColor = b * (1 / percentageOfColor);     // % of remaining value that can be white

            var whiteValue = (255 - remainingPossibleColor) / 255;

            _selectorX = whiteValue * _maxX;
        }
        #endregion

        #region Base Color Slider Change

        /// <summary>
        /// Triggered by slider component changes or commit
        /// </summary>
        /// <param name="value"></param>
        /// <param name="commit">Enforces a change event, used when slider is released</param>
        private void UpdateBaseColorSlider(int value, bool commit)
        {
            // Compares the slider's integer hue with the integer part of the current H.
            var distance = Math.Abs(value - (int)Value.H);

            // A gray or black as the base color, change preview
            if (Value.S == 0 || Value.L == 0)
            {
                // Gray and black have no usable hue, so only the pane's base color turns; the
                // value and its callbacks are untouched, even on release.
                _baseColor = _baseColor.SetH(value);
                return;
            }

            // Ignore this change if the slider did not make significant change
            if (distance == 0)
            {
                // If the change is a commit, enforce set color event
                if (commit)
                {
                    // When the slider already matches the color, as after input events that
                    // applied the hue, releasing it sends the unchanged color again with the flag
                    // set, which raises the commit.
                    _commitChange = true;
                    SetColor(Value);
                }

                return;
            }

            // Normal color preview in change mode.
            Value = Value.SetH(value);
        }
        #endregion

        #region EyeDropperTool

        /// <summary>
        /// Set the eyedropper tool as enabled and subscribe to color selected event.
        /// Blazor cannot directly check for HTML ready change from JS, so it registers
        /// to the desktop tool (which is C#), so it is connected with caching and abelability to
        /// be disabled or enabled at will.
        /// </summary>
        private void OnEyeDropperClicked()
        {
            if (this._eyeDropperTool != null)
            {
                // Subscribed once, however often the button is clicked before a pick.
                this._eyeDropperTool.ColorSelected -= OnEyeDropperColorSelected;
                this._eyeDropperTool.ColorSelected += OnEyeDropperColorSelected;
                // Activate runs only after the handler is attached, so the handler is in place
                // before the tool can report a pick.
                this._eyeDropperTool?.Activate();
            }
        }

        /// <summary>
        /// Receives the color string from the desktop tool and updates the blazor color picker
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="color"></param>
        private void OnEyeDropperColorSelected(object? sender, string color)
        {
            // A picked string takes the same path as a grid click, a change event and then a
            // commit; the handler then detaches itself, so each activation delivers one pick.
            SetColor(new ColorPickerColor(color));
            this.TriggerColorCommit();
            if (this._eyeDropperTool != null) this._eyeDropperTool.ColorSelected -= OnEyeDropperColorSelected;
        }

        /// <summary>
        /// A picker that goes away before a pick leaves the tool.
        /// </summary>
        public void Dispose()
        {
            // Removing a handler that is not attached has no effect on a C# event, so this works
            // whether or not a pick is pending.
            if (this._eyeDropperTool != null) this._eyeDropperTool.ColorSelected -= OnEyeDropperColorSelected;
        }

        #endregion

        #region Color Grid
        /// <summary>
        /// Twenty preset colors, laid out by the grid CSS as two rows of ten; each entry also forms
        /// part of its tile's id.
        /// </summary>
        private static List<string> _colorGrid = new List<string>
        {
            "#000000", "#7f7f7f", "#880015", "#ed1c24", "#ff7f27", "#fff200", "#22b14c", "#00a2e8", "#3f48cc", "#a349a4",
            "#ffffff", "#c3c3c3", "#b97a57", "#ffaec9", "#ffc90e", "#efe4b0", "#b5e61d", "#99d9ea", "#7092be", "#c8bfe7"
        };

        /// <summary>
        /// Handles the color grid click event and sets it as the selected color
        /// </summary>
        /// <param name="color"></param>
        private void OnColorGridClicked(string color) 
        { 
            // The hex string is parsed and applied through SetColor like other edits, and an
            // explicit commit follows.
            SetColor(new ColorPickerColor(color));
            this.TriggerColorCommit();
        }

        #endregion

        #region Color Mode Changes

        // All RGB color values
        public int RedChannel
        {
            get => Value.R;
            set
            {
                // Each channel setter raises the change event through Value and then a commit, so
                // one edited field sends both callbacks.
                Value = Value.SetR(value);
                this.TriggerColorCommit();
            }
        }

        public int GreenChannel
        {
            get => Value.G;
            set
            {
                Value = Value.SetG(value);
                this.TriggerColorCommit();
            }
        }
        public int BlueChannel
        {
            get => Value.B;
            set
            {
                Value = Value.SetB(value);
                this.TriggerColorCommit();
            }
        }

        // All HSL color values
        public int SliderValue
        {
            // Reads the base color's hue rather than _value's, so for gray or black colors the
            // slider stays where the user last moved it. The setter never commits; release commits
            // through onchange.
            get => (int)_baseColor.H;
            set => UpdateBaseColorSlider(value, false);
        }

        public int HueValue
        {
            get => (int)Value.H;
            set
            {
                // C#'s % keeps the sign of the dividend, so negatives need the +360 step: -30
                // becomes 330, 360 becomes 0 and 725 becomes 5.
                var adjustedValue = value % 360;

                if(adjustedValue < 0)
                {
                    adjustedValue += 360;
                }

                Value = Value.SetH(adjustedValue);
                this.TriggerColorCommit();
            }
        }

        public int SaturationValue
        {
            // S and L are held as fractions. The percent fields truncate, so 0.499 shows as 49,
            // and the setters divide by 100 with no clamping here.
            get => (int)(Value.S * 100);
            set
            {  
                Value = Value.SetS((double)value / 100);
                this.TriggerColorCommit();
            }
        }

        public int LuminanceValue
        {
            get => (int)(Value.L * 100);
            set
            {
                Value = Value.SetL((double)value / 100);
                this.TriggerColorCommit();
            }
        }

        // All CMYK color values
        public int CyanValue
        {
            get
            {
                // Gradient pickers use a 0–99 percent scale, so 99 reaches the full channel value
                // of 255.
                double cmyScale = _gradientPicker ? 99.0 : 100.0;
                return (int)Math.Round(Value.C / 255 * cmyScale, 0);
            }

            set
            {
                double cmyScale = _gradientPicker ? 99.0 : 100.0;
                // The input is limited by EnsureRange(0, 100), rescaled to 0–255 and rounded; for
                // example, 50 in a normal picker gives 127.5, which Math.Round's default to-even
                // rounding turns into 128.
                Value = Value.SetC((int)Math.Round(value.EnsureRange(0, 100) / cmyScale * 255, 0));
                this.TriggerColorCommit();
            }
        }

        /// <summary>
        /// Same scale choice, limiting and rounding as CyanValue, applied to M.
        /// </summary>
        public int MagentaValue
        {
            get
            {
                double cmyScale = _gradientPicker ? 99.0 : 100.0;
                return (int)Math.Round(Value.M / 255 * cmyScale, 0);
            }

            set
            {
                double cmyScale = _gradientPicker ? 99.0 : 100.0;
                Value = Value.SetM((int)Math.Round(value.EnsureRange(0, 100) / cmyScale * 255, 0));
                this.TriggerColorCommit();
            }
        }

        /// <summary>
        /// Same scale choice, limiting and rounding as CyanValue, applied to Y.
        /// </summary>
        public int YellowValue
        {
            get
            {
                double cmyScale = _gradientPicker ? 99.0 : 100;
                return (int)Math.Round(Value.Y / 255 * cmyScale, 0);
            }

            set
            {
                double cmyScale = _gradientPicker ? 99.0 : 100;
                Value = Value.SetY((int)Math.Round(value.EnsureRange(0, 100) / cmyScale * 255, 0));
                this.TriggerColorCommit();
            }
        }

        // All HEX color values
        public string HexValueString
        {
            // Reads format the stored color as hex; writes parse the string, raise the change
            // event and then commit.
            get => _value.ToString(HUBColorOutputFormats.Hex);
            set
            {
                try
                {
                    // A string the ColorPickerColor constructor rejects throws before Value is
                    // touched, so partial input changes nothing and raises no event.
                    var newValue = new ColorPickerColor(value);
                    this.Value = newValue;
                    this.TriggerColorCommit();
                }
                catch
                {
                    //Waiting for user input
                }
            }
        }

        /// <summary>
        /// Whether this picker belongs to one of the gradient color inputs
        /// </summary>
        private bool AdjustmentForGradients()
        {
            // If identifier is a [part_of]-[gradient/radial]-color-input-[a/b]. We want user to enter max of 99
            if (inputIdentifiers.Contains(this.Identifier))
            {
                // The HashSet uses the default ordinal comparer, so only exact, case-matching
                // identifiers turn on the gradient behavior.
                return true;
            }
            return false;
        }

        #endregion Color Clamps

        #region Rendering

        /// <summary>
        /// Builds the dropdown holding the color tile toggle and the picker panel
        /// </summary>
        /// <param name="builder"></param>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The dropdown takes Identifier as its element id, closes on clicks outside and opens
            // upward; the picker's CSS is emitted beside it as a style block on every render.
            builder.OpenComponent<BlazorBootstrap.Dropdown>(0);
            builder.AddComponentParameter(1, "ElementId", this.Identifier);
            builder.AddComponentParameter(2, "AutoClose", true);
            builder.AddComponentParameter(3, "AutoCloseBehavior", BlazorBootstrap.DropdownAutoCloseBehavior.Outside);
            builder.AddComponentParameter(4, "Direction", BlazorBootstrap.DropdownDirection.Dropup);
            // The child content is a method group cast to RenderFragment, so the panel is built
            // from the current fields on each render.
            builder.AddAttribute(5, "ChildContent", (RenderFragment)this.RenderDropdownContent);
            builder.CloseComponent();
            builder.AddMarkupContent(6, ColorPickerStyle);
        }

        /// <summary>
        /// Toggle button and dropdown menu of the picker
        /// </summary>
        /// <param name="builder"></param>
        private void RenderDropdownContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BlazorBootstrap.DropdownToggleButton>(0);
            builder.AddComponentParameter(1, "Class", "toggle-no-chevron");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)this.RenderToggleContent);
            builder.CloseComponent();

            builder.OpenComponent<BlazorBootstrap.DropdownMenu>(3);
            builder.AddComponentParameter(4, "Class", "color-dropdown-panel");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)this.RenderPickerPanel);
            builder.CloseComponent();
        }

        /// <summary>
        /// Tile showing the current color on the toggle button
        /// </summary>
        /// <param name="builder"></param>
        private void RenderToggleContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-row align-items-center");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "toggle-color-tile");
            // CSS backgrounds use the RGB output format, while callbacks and the grid use hex.
            builder.AddAttribute(4, "style", $"background: {_value.ToString(HUBColorOutputFormats.RGB)};");
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Color overlay, slider, color grid and mode inputs
        /// </summary>
        /// <param name="builder"></param>
        private void RenderPickerPanel(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "color-picker-content");

            // Color pane with white and black overlays and the selector circle
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "color-picker-color-pane");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "color-picker-color-overlay");
            // This base color layer sits under a white fade from left to right and a black fade
            // from top to bottom, the two blends that UpdateColorBaseOnSelection reproduces in
            // numbers.
            builder.AddAttribute(6, "style", $"background-color: {_baseColor.ToString(HUBColorOutputFormats.RGB)};");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "color-picker-color-overlay color-picker-color-overlay-white");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "color-picker-color-overlay color-picker-color-overlay-black");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "color-picker-color-overlay");
            // The pointer handlers sit on the innermost overlay, which spans the whole pane, so
            // the offsets are pane coordinates; the selector SVG has pointer-events: none, so it
            // never becomes the event target.
            builder.AddAttribute(13, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnColorOverlayMouseDown));
            builder.AddAttribute(14, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, OnColorOverlayMouseUp));
            builder.AddAttribute(15, "onpointermove", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerMove));
            builder.AddAttribute(16, "id", _idForSelector);
            builder.OpenElement(17, "svg");
            builder.AddAttribute(18, "class", "color-picker-color-selector");
            builder.AddAttribute(19, "height", "20");
            builder.AddAttribute(20, "width", "20");
            builder.AddAttribute(21, "style", "transform: " + GetSelectorLocation());
            builder.AddMarkupContent(22, SelectorMarkup);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "color-picker-color-controls");

            // Current color, hue slider and eyedropper
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "color-picker-color-controls-row");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "color-picker-color-fill");
            builder.AddAttribute(29, "style", $"background: {_value.ToString(HUBColorOutputFormats.RGB)};");
            builder.CloseElement();
            builder.OpenElement(30, "input");
            builder.AddAttribute(31, "type", "range");
            builder.AddAttribute(32, "class", "color-picker-color-slider");
            builder.AddAttribute(33, "min", "0");
            // The slider spans 0–359, matching HueValue's normalized range.
            builder.AddAttribute(34, "max", "359");
            builder.AddAttribute(35, "step", "1");
            builder.AddAttribute(36, "role", "slider");
            // onchange fires on release and commits. oninput updates SliderValue continuously, and
            // SetUpdatesAttributeName tells the renderer that the element changes its own value,
            // the usual form of a two-way binding.
            builder.AddAttribute(37, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => UpdateBaseColorSlider(SliderValue, true)));
            builder.AddAttribute(38, "value", BindConverter.FormatValue(SliderValue));
            builder.AddAttribute(39, "oninput", EventCallback.Factory.CreateBinder(this, value => SliderValue = value, SliderValue));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenComponent<BlazorBootstrap.Button>(40);
            builder.AddComponentParameter(41, "Style", "padding: 4px;");
            builder.AddAttribute(42, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<BlazorBootstrap.Icon>(0);
                content.AddComponentParameter(1, "Name", BlazorBootstrap.IconName.Eyedropper);
                content.AddComponentParameter(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnEyeDropperClicked));
                content.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // Preset colors
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "color-picker-color-controls-row");
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "color-picker-grid");
            // The loop reuses sequence numbers 47–51 for every tile, which Blazor's diffing allows
            // inside loops; each click lambda captures its own iteration's color.
            foreach (var color in _colorGrid)
            {
                // Hex is compared without regard to case, so either letter case of the stored
                // string still marks the tile.
                var selected = color.Equals(_value.ToString(HUBColorOutputFormats.Hex), StringComparison.OrdinalIgnoreCase);
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "id", "color-tile-" + this.Identifier + "-" + color.Trim('#'));
                builder.AddAttribute(49, "class", selected ? "color-picker-grid-tile selected" : "color-picker-grid-tile");
                builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnColorGridClicked(color)));
                builder.AddAttribute(51, "style", "background: " + color + ";");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Inputs of the selected mode and the mode switch
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "color-picker-color-controls-row");
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "color-picker-color-inputs");
            // A region gives the mode inputs their own space of sequence numbers.
            builder.OpenRegion(56);
            this.RenderModeInputs(builder);
            builder.CloseRegion();
            builder.OpenComponent<BlazorBootstrap.Button>(57);
            builder.AddComponentParameter(58, "Style", "align-self: start;");
            // The repeat button cycles the input mode through ChangeMode.
            builder.AddComponentParameter(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChangeMode));
            builder.AddAttribute(60, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<BlazorBootstrap.Icon>(0);
                content.AddComponentParameter(1, "Name", BlazorBootstrap.IconName.ArrowRepeat);
                content.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Input fields for the selected color picker mode
        /// </summary>
        /// <param name="builder"></param>
        private void RenderModeInputs(RenderTreeBuilder builder)
        {
            switch (this.SelectedColorPickerMode)
            {
                case ColorPickerMode.RGB:
                    if (_gradientPicker)
                    {
                        _minimum = 1;
                    }
                    // Each field opens its own region sequence (0–8, with HEX at 9), so fields of
                    // different modes are never diffed against each other.
                    this.RenderNumberField(builder, 0, "255", RedChannel, value => RedChannel = value, "R");
                    this.RenderNumberField(builder, 1, "255", GreenChannel, value => GreenChannel = value, "G");
                    this.RenderNumberField(builder, 2, "255", BlueChannel, value => BlueChannel = value, "B");
                    break;

                case ColorPickerMode.HSL:
                    if (_gradientPicker)
                    {
                        _minimum = 1;
                    }
                    this.RenderNumberField(builder, 3, "359", HueValue, value => HueValue = value, "H°");
                    this.RenderNumberField(builder, 4, "100", SaturationValue, value => SaturationValue = value, "S%");
                    this.RenderNumberField(builder, 5, "100", LuminanceValue, value => LuminanceValue = value, "L%");
                    break;

                case ColorPickerMode.CMY:
                    if (_gradientPicker)
                    {
                        _CMYMax = 99;
                    }
                    // CMY fields take _CMYMax as their max, 99 for gradient pickers, which matches
                    // the 0–99 scale in the CMY properties.
                    this.RenderNumberField(builder, 6, _CMYMax, CyanValue, value => CyanValue = value, "C%");
                    this.RenderNumberField(builder, 7, _CMYMax, MagentaValue, value => MagentaValue = value, "M%");
                    this.RenderNumberField(builder, 8, _CMYMax, YellowValue, value => YellowValue = value, "Y%");
                    break;

                case ColorPickerMode.HEX:
                    builder.OpenRegion(9);
                    builder.OpenElement(0, "div");
                    builder.AddAttribute(1, "class", "color-picker-field");
                    builder.OpenElement(2, "input");
                    builder.AddAttribute(3, "type", "text");
                    builder.AddAttribute(4, "class", "color-input-single");
                    // Clicking selects the whole text, so typing replaces the hex value.
                    builder.AddAttribute(5, "onclick", "this.select();");
                    builder.AddAttribute(6, "value", BindConverter.FormatValue(HexValueString));
                    // Bound on change rather than input, so HexValueString parses only finished
                    // entries and half-typed text is never applied.
                    builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, value => HexValueString = value, HexValueString));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.AddMarkupContent(8, "<label class=\"color-picker-field-label\">#HEX</label>");
                    builder.CloseElement();
                    builder.CloseRegion();
                    break;
            }
        }

        /// <summary>
        /// A labelled number input bound to one color channel
        /// </summary>
        private void RenderNumberField(RenderTreeBuilder builder, int sequence, object max, int value, Action<int> setValue, string label)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "color-picker-field");
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "type", "number");
            // max is an object, so both the string limits and the double _CMYMax can render as the
            // attribute.
            builder.AddAttribute(4, "max", max);
            builder.AddAttribute(5, "min", _minimum);
            builder.AddAttribute(6, "class", "color-input-third");
            builder.AddAttribute(7, "onclick", "this.select();");
            // Formatting and parsing both use the invariant culture, so numbers survive the round
            // trip in any locale; binding on change lets the setter, which also commits, run once
            // for each finished edit.
            builder.AddAttribute(8, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
            builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(10, $"<label class=\"color-picker-field-label\">{label}</label>");
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Two white rings centered at 10,10 inside the 20×20 selector; the smaller ring uses a
        /// blur-and-offset shadow filter referenced by its id.
        /// </summary>
        private const string SelectorMarkup =
            "<defs><filter id=\"color-picker-color-selector-shadow\" x=\"-50%\" y=\"-50%\" width=\"200%\" height=\"200%\">" +
            "<feGaussianBlur in=\"SourceAlpha\" stdDeviation=\"1\"></feGaussianBlur>" +
            "<feOffset dx=\"0\" dy=\"5\" result=\"offsetblur\"></feOffset>" +
            "<feOffset dx=\"0\" dy=\"-5\" result=\"offsetblur\"></feOffset>" +
            "<feMerge><feMergeNode></feMergeNode><feMergeNode in=\"SourceGraphic\"></feMergeNode></feMerge></filter></defs>" +
            "<circle r=\"7\" cx=\"10\" cy=\"10\" stroke=\"white\" stroke-width=\"1\" fill=\"transparent\" style=\"filter: url(#color-picker-color-selector-shadow)\"></circle>" +
            "<circle r=\"8\" cx=\"10\" cy=\"10\" stroke=\"white\" stroke-width=\"1.5\" fill=\"transparent\"></circle>";

        /// <summary>
        /// The pane and overlay sizes here (230×150) must stay equal to _maxX and _maxY. The slider
        /// gradient passes through six hues in sixths, the same sectors as _rgbToHueMapper.
        /// </summary>
        private const string ColorPickerStyle = @"<style>
    .toggle-color-tile {
        width: 50px;
        height: 32px;
        border-radius: 4px;
        border: 1px solid black;
        margin: 2px;
    }

    .color-picker-content {
        width: 230px;
        height: 300px;
        border-radius: 6px;
        padding: 0px;
        margin: 0px;
        background-color: white;
    }

    .color-picker-color-pane {
        width: 230px;
        height: 150px;
        margin: 0px;
        padding: 0px;
        border-radius: 16px 16px 0px 0px;
    }

    .color-picker-color-overlay {
        width: 230px;
        height: 150px;
        margin: 0px;
        padding: 0px;
        border-radius: 8px 4px 0px 0px;
        user-select: none;
    }

        .color-picker-color-overlay.color-picker-color-overlay-white {
            background: linear-gradient(to right, white 0%, rgba(255, 255, 255, 0) 100%);
            border-radius: 4px 4px 0px 0px;
        }

        .color-picker-color-overlay.color-picker-color-overlay-black {
            background: linear-gradient(to bottom, rgba(0, 0, 0, 0) 0%, black 100%);
            border-radius: 4px 4px 0px 0px;
        }

    .color-picker-color-selector {
        position: absolute;
        top: -10px;
        left: -10px;
        /*Let the overlay handle the clicks*/
        pointer-events: none;
    }

    .color-picker-color-controls {
        width: 230px;
        height: 150px;
        padding: 6px;
        border-radius: 0px 0px 4px 4px;
        background-color: white;
        border: solid 1px #cccccc;
    }

    .color-picker-color-controls-row {
        display: flex;
        flex-direction: row;
        justify-content: space-between;
        align-items: center;
    }

    .color-picker-color-fill {
        width: 30px;
        height: 30px;
        border-radius: 15px;
        border: 1px solid #cccccc;
    }
    /* Slider */
    .color-picker-color-slider {
        min-width: 150px;
        border-radius: 4px;
        height: 10px;
        align-self: center;
        margin: 4px;
        background: linear-gradient( 90deg, #FF0000, #ff0 16.66%, #0f0 33.33%,#0ff 50%, #00f 66.66%, #f0f 83.33%, #FF0000) !important;
    }

        .color-picker-color-slider::-webkit-slider-runnable-track {
            background: linear-gradient( 90deg, #FF0000, #ff0 16.66%, #0f0 33.33%,#0ff 50%, #00f 66.66%, #f0f 83.33%, #FF0000) !important;
            border-radius: 4px;
            height: 10px;
        }

        .color-picker-color-slider::-webkit-slider-thumb {
            margin-top: -3px;
            height: 13px;
            width: 13px;
        }

    input[type=""range""] {
        accent-color: #777777;
    }

    .color-picker-color-inputs {
        display: flex;
        flex-direction: row;
        justify-content: space-between;
        align-items: center;
        margin-left: 10px;
    }

    .color-picker-field {
        display: flex;
        flex-direction: column;
        align-items: center;
        margin: 5px 5px 0px 0px;
    }

    .color-input-third {
        max-width: 55px;
    }

    .color-input-single {
        width: 160px;
    }

    .color-picker-field-label {
        font-size: 12px;
    }

    .color-picker-grid {
        display: grid;
        gap: 4px;
        grid-template-columns: repeat(10, 18px);
        margin: 6px 0px;
    }

    .color-picker-grid-tile {
        width: 18px;
        height: 18px;
        border-radius: 18px;
        border: 1px solid #999999;
    }

        .color-picker-grid-tile.selected {
            outline: 1px solid #222222;
        }

</style>";

        #endregion

        #region Design Tools

        /// <summary>
        /// Delegate that enables RGB to map to an R G rb based on current Hue value.
        /// Values that are nonRGB keep R at 255 so colors do not get so dark they are black
        /// </summary>
        private static Dictionary<int, (Func<int, int> r, Func<int, int> g, Func<int, int> b, string key)> _rgbToHueMapper =
            new()
            {
                {
                    0, (x => 255, x => x, x => 0, "rb")
                },
                {
                    1, (x => 255 - x, x => 255, x => 0,"gb")
                },
                {
                    2, (x => 0, x => 255, x => x,"gr")
                },
                {
                    3, (x => 0, x => 255-x, x => 255, "br")
                },
                {
                    4, (x => x, x => 0, x => 255, "bg")
                },
                {
                    5, (x => 255, x => 0, x => 255 - x, "rg")
                },
            };
        #endregion
    }
}
