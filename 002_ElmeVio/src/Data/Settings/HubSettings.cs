using ElmeVio.Data.Cards;
using ElmeVio.Interfaces;
using System.Text.Json;

namespace ElmeVio.Data.Settings
{
    /// <summary>
    /// Represents persistent user and application settings for the ElmeVio application.
    /// </summary>
    public struct HubSettings()
    {
        /// <summary>
        /// A struct with a parameterless primary constructor runs these initializers for new
        /// HubSettings(); default(HubSettings) skips them and leaves every field null or false.
        /// </summary>
        private string? lastRunVersion = null;

        /// <summary>
        /// Gets or sets the current language code used for localization.
        /// </summary>
        /// <remarks>
        /// This should match a supported localization string in the app's resources, such as "en-GB" or "ja-JP".
        /// </remarks>
        public string Language { get; set; } = "en-GB";

        /// <summary>
        /// Gets or sets the default location to save and load .xml design files from.
        /// </summary>
        public string DefaultCardFolder { get; set; } = CardService.DefaultFolderLocation;

        /// <summary>
        /// Gets or sets a value indicating whether the first-launch information dialog should be shown.
        /// </summary>
        public bool ShowWelcomeDialog { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether cards should be printed to a file by default instead of directly to the printer queue.
        /// </summary>
        public bool PrintToFile { get; set; } = false;

        /// <summary>
        /// Gets or sets the default unit of measurement used throughout the application.
        /// </summary>
        /// <remarks>
        /// Accepted values are: 
        /// "mm" (Millimetres), 
        /// "in" (Inches), 
        /// "px" (Pixels).
        /// </remarks>
        public string UnitsOfMeasurement { get; set; } = "mm";

        /// <summary>
        /// Gets or sets a value indicating whether a warning should be shown when JPEG files are detected.
        /// </summary>
        /// <remarks>
        /// ElmeVio works best with PNG files because JPEG files do not support transparency.
        /// </remarks>
        public bool ShowJPEGWarning { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether a warning should be shown when the user tries to modify XTENDED 1.40 designs.
        /// </summary>
        public bool ShowXtended140Warning { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether snapping is enabled.
        /// </summary>
        /// <remarks>
        /// Snapping causes the cursor to stick to certain locations, but when holding shift these snapping points are ignored.
        /// </remarks>
        public bool Snapping { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether to show all ralrovia card sizes, including unsupported formats.
        /// </summary>
        /// <remarks>
        /// This causes extra card sizes to appear in the drop-down list. It may cause issues with the software if used.
        /// </remarks>
        public bool ShowAllCardSizes { get; set; } = false;

        /// <summary>
        /// Gets or sets a value indicating whether the card design viewer sidebars should be collapsed by default.
        /// </summary>
        /// <remarks>
        /// If disabled, opening a file will show both sidebars. Otherwise, they will be collapsed until manually expanded.
        /// </remarks>
        public bool DisplaySidebarCollapsed { get; set; } = false;

        /// <summary>
        /// The version the user last ran the app.
        /// </summary>
        public string? LastRunVersion
        {
            // The backing field starts as null, meaning no previous run has been recorded.
            get => lastRunVersion;
            set => lastRunVersion = value;
        }

        /// <summary>
        /// Gets or sets the user’s preferred colour picker mode (e.g., RGB).
        /// </summary>
        public ColorPickerMode PreferredColorPickerMode { get; set; } = ColorPickerMode.RGB;
    }
}
