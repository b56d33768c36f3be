/*
 * Serves the card designer's start page at /carddesign: a hand-built render tree with three tabs
 * (new design, recent designs, sample designs) and a panel that opens a card file from disk. On
 * initialisation it loads the recent files through CardService, collects the card-type prefixes
 * that the connected printers support, subscribes to settings and card-error events, and reads the
 * bundled sample cards. Picking a card type and toggling feature switches edits one shared
 * Features object, and small setter methods keep conflicting features from being on together. Each
 * route into the designer (blank, sample or file) prepares CardService, sends analytics and
 * navigates to /carddesign/designer. Dispose removes both event subscriptions.
 */
using ElmeVio.APIServices;
using ElmeVio.Components;
using ElmeVio.Components.Dialogs;
using ElmeVio.Data.Cards;
using ElmeVio.Data.Settings;
using ElmeVio.Logging;
using ElmeVio.Printer;
using ElmeVio.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BlazorBootstrap;
using Localizations = ElmeVio.Resources.Localizations;

namespace ElmeVio.Pages.Cards
{
    [Route("/carddesign")]
    public class CardDashboard : ComponentBase, IDisposable
    {
        /// <summary>
        /// Assigned in the constructor through GetLogger; used only when reading the sample designs
        /// fails.
        /// </summary>
        private log4net.ILog _logger = null!;
        private enum DesignerHomePageTab
        {
            Recent,
            New,
            Samples
        }

        /// <summary>
        /// Not initialised, so it starts as Recent, the enum's zero value; OnInitializedAsync
        /// switches it to New when there are no recent files.
        /// </summary>
        private DesignerHomePageTab currentTab;
        /// <summary>
        /// Set in ClickedCardType from the chosen type's card size; when false, the stripe, chip
        /// and holopatch switches get the feature-disabled class and their values are cleared.
        /// </summary>
        private bool showCR80Features = false;
        /// <summary>
        /// Only controls whether the Xtended140 warning box appears at the top of the features
        /// panel.
        /// </summary>
        private bool xtended140selected = false;
        /// <summary>
        /// The one Features instance that every switch edits; GoToDesignerBlank hands this same
        /// object to CardEditor.Features.
        /// </summary>
        private Features features = new();
        private CardFile _selectedSampleCard;

        [Inject] private NavigationManager NavManager { get; set; } = null!;
        [Inject] private PrinterService PrinterService { get; set; } = null!;
        [Inject] private AnalyticsService AnalyticsService { get; set; } = null!; //from ElmeVio.APIServices project
        [Inject] private IJSRuntime JS { get; set; } = null!;
        [Inject] private CardService CardFileManager { get; set; } = null!;

        /// <summary>
        /// True when no entry in the static CardType.AllTypes list is flagged selected. It hides
        /// the features panel and disables the create button, so nothing can be created until a
        /// type is clicked.
        /// </summary>
        public bool noneSelected => CardType.AllTypes.All(t => !t.selected);
        /// <summary>
        /// Reads name without a null check. An empty or whitespace name counts as nothing selected,
        /// which disables the create-from-sample button.
        /// </summary>
        bool _hasSelectedSampleCard => !string.IsNullOrWhiteSpace(_selectedSampleCard.name);

        /// <summary>
        /// Starts as the first entry of AllTypes even though no type is flagged selected yet;
        /// ClickedCardType replaces it.
        /// </summary>
        private CardType CardType { get; set; } = CardType.AllTypes[0];
        /// <summary>
        /// Mirrors the chosen type's allowDoubleSided; it only changes the CSS class of the
        /// double-sided switch.
        /// </summary>
        private bool showDoubleSidedOption = true;
        /// <summary>
        /// namePrefix values gathered from every connected printer, so the same prefix may appear
        /// more than once. An empty list means no filtering in RenderNewDesign.
        /// </summary>
        List<string> compatibleCardTypes = new List<string>();
        /// <summary>
        /// Filled once by LoadSampleDesigns and drawn in the Samples tab in file-enumeration order.
        /// </summary>
        private List<CardFile> _sampleCardDesigns = new List<CardFile>();

        public CardDashboard()
        {
            _logger = this.GetLogger();
        }

        /// <summary>
        /// The recent files are loaded before the tab choice below reads them, and the selection
        /// flags are reset before the first render.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();

            Components.Header.Instance.SetTitle(() => Localizations.CardDesign);

            // Removed again in Dispose.
            CardFileManager.OnError += OnCardError;

            await CardFileManager.LoadRecentFiles();

            // AllTypes is static and shared, so a type selected on an earlier visit would
            // otherwise still be highlighted and would enable the create button.
            CardType.AllTypes.ForEach(c => c.selected = false);

            // Each printer adds the prefixes of its supported card types. Duplicates do no harm
            // because the list is only queried with Contains and Count.
            PrinterService.ConnectedAndSetupPrinters.ForEach(p =>
            {
                compatibleCardTypes.AddRange(CardType.GetSupportedCardTypes(p.ModelInfo).Select(c => c.namePrefix));
            });

            SettingsManager.OnSettingsUpdated += SettingsUpdated;

            // A null or empty list selects the New tab; otherwise the page stays on Recent.
            var recentCards = CardFileManager.GetRecentFiles();
            if (recentCards == null || recentCards.Count == 0)
            {
                currentTab = DesignerHomePageTab.New;
            }

            // Runs synchronously, so reading the sample files is part of initialisation.
            LoadSampleDesigns();
        }

        /// <summary>
        /// async void because it is an event handler. The error string is ignored, and the same
        /// localised text is used as both dialog title and message.
        /// </summary>
        private async void OnCardError(string _)
        {
            await DialogManager.Instance.ShowMessageDialog(MessageDialog.MessageType.Error, Localizations.ErrorOpeningCard, Localizations.ErrorOpeningCard, Localizations.Continue);
        }

        private async void SettingsUpdated()
        {
            // Settings such as units or the recent-file list can change while the page is open, so
            // the recent files are reloaded and the page is re-rendered once they are.
            await CardFileManager.LoadRecentFiles();
            StateHasChanged();
        }

        public void Dispose()
        {
            // The handlers are removed here so the static SettingsManager and the card service do
            // not keep this page alive or call it after disposal.
            SettingsManager.OnSettingsUpdated -= SettingsUpdated;
            CardFileManager.OnError -= OnCardError;
        }

        /// <summary>
        /// Called from the tab panels' click callbacks; StateHasChanged redraws the content panel
        /// for the new tab.
        /// </summary>
        private void SetTab(DesignerHomePageTab tab)
        {
            currentTab = tab;
            StateHasChanged();
        }

        /// <summary>
        /// Reached from the create button and by double-clicking a card type. Features are handed
        /// over and navigation starts before any analytics run, so the analytics block only reports
        /// and changes no state.
        /// </summary>
        public void GoToDesignerBlank()
        {
            CardEditor.Features = features;
            CardFileManager.Close();
            NavManager.NavigateTo("/carddesign/designer");

            if (AnalyticsService is not null)
            {
                // Disposed at the end of this if block, after both TrackEvent calls, so both
                // events fall inside the super event.
                using var designingNewCardEvent = AnalyticsService.StartSuperEvent("New_Design_Setup");
                // Only Xtended types carry their height. For example, a prefix containing Xtended
                // with heightMM 86 sends "<prefix> 86".
                string properties = CardType.namePrefix;
                if (CardType.namePrefix.Contains("Xtended"))
                {
                    properties += $" {CardType.heightMM}";
                }

                AnalyticsService?.TrackEvent("New_Design_Card", properties);

                // Builds one summary string. For example, double-sided and ISO stripe with an
                // 8-pin chip gives "DUPLEX YES, CUTOUT NO, HPATCH NO, STRIPE ISO, CHIP 8PIN". ISO
                // is checked first, but the setters never leave both stripes on.
                StringBuilder sb = new StringBuilder();
                sb.Append("DUPLEX ");
                sb.Append(features.doubleSided ? "YES" : "NO");
                sb.Append(", ");
                sb.Append("CUTOUT ");
                sb.Append(features.cutout ? "YES" : "NO");
                sb.Append(", ");
                sb.Append("HPATCH ");
                sb.Append(features.holopatch ? "YES" : "NO");
                sb.Append(", ");
                sb.Append("STRIPE ");
                if (features.ISOstripe)
                    sb.Append("ISO");
                else if (features.JISstripe)
                    sb.Append("JIS2");
                else
                    sb.Append("NONE");
                sb.Append(", ");
                sb.Append("CHIP ");
                if (features.smartChip6pin)
                    sb.Append("6PIN");
                else if (features.smartChip8pin)
                    sb.Append("8PIN");
                else
                    sb.Append("NONE");
                AnalyticsService?.TrackEvent("New_Design_Features", sb.ToString());
            }
        }

        /// <summary>
        /// Clicked from the "open design" panel. Navigation and analytics happen only when the card
        /// service reports success.
        /// </summary>
        private void OpenFromFile()
        {
            // Taken before the service call, so the difference below is measured from the start of
            // this action, not from when the call returns.
            DateTime initialTime = DateTime.Now;

            var (result, lastAccess) = CardFileManager.OpenFromFile();

            if (result)
            {
                // This is the time between the file's last access and the moment the user started
                // browsing.
                var diff = initialTime - lastAccess;
                // Seconds and smaller units are dropped. For example, 1 day 2 h 5 min 40 s becomes
                // 1.02:05:00, which the format below prints as "1:02:05" (days unpadded, hours and
                // minutes two digits).
                var normalisedDiff = new TimeSpan(diff.Days, diff.Hours, diff.Minutes, 0);
                var diffString = normalisedDiff.ToString(@"d\:hh\:mm");

                string eventContent = $"Diff: {diffString}";
                AnalyticsService?.TrackEvent("CardDesigner_Browse_File", eventContent);

                NavManager.NavigateTo("/carddesign/designer");
            }
        }

        /// <summary>
        /// Public and re-renders after removal so the recent list drops the card at once; the event
        /// carries no details about the card.
        /// </summary>
        public void RemoveRecent(CardFile file)
        {
            AnalyticsService?.TrackEvent("CardDesigner_Remove_Recent", string.Empty);
            CardFileManager.RemoveRecentCard(file);
            StateHasChanged();
        }

        /// <summary>
        /// Opens a new card of the clicked type in the service, then makes it the only selected
        /// type. CR80 decides whether stripe, chip and holopatch stay available; portrait, dark
        /// card and cutout are kept across type changes.
        /// </summary>
        private void ClickedCardType(CardType type)
        {
            CardFileManager.OpenNew(type);

            CardType.AllTypes.ForEach(t => t.selected = false);
            type.selected = true;
            CardType = type;

            showCR80Features = CardType.CardSize == MagSharp.Enums.CardSize.CR80;
            showDoubleSidedOption = CardType.allowDoubleSided;
            xtended140selected = CardType.CardSize == MagSharp.Enums.CardSize.Xtended140;
            // Clears double-sided when the new type forbids it, so a value chosen for an earlier
            // type is not carried over.
            if (features.doubleSided && !CardType.allowDoubleSided)
            {
                features.doubleSided = false;
            }

            // Clearing these flags here means a non-CR80 design never reaches the designer with a
            // stripe, chip or holopatch still set.
            if (!showCR80Features)
            {
                features.ISOstripe = false;
                features.JISstripe = false;
                features.smartChip6pin = false;
                features.smartChip8pin = false;
                features.holopatch = false;
            }            

            StateHasChanged();
        }

        /// <summary>
        /// Called after the cutout switch is assigned, so the value just turned on wins. A cutout
        /// removes both stripes, and turning cutout off changes nothing.
        /// </summary>
        private void SetCutout()
        {
            if (features.cutout && features.JISstripe)
            {
                features.JISstripe = false;
            }
            if (features.cutout && features.ISOstripe)
            {
                features.ISOstripe = false;
            }
        }

        /// <summary>
        /// The ISO stripe excludes both the JIS stripe and the cutout. Because the guards test
        /// ISOstripe first, switching it off leaves the others untouched.
        /// </summary>
        private void SetISOStripe()
        {
            if (features.ISOstripe && features.JISstripe)
            {
                features.JISstripe = false;
            }
            if (features.ISOstripe && features.cutout)
            {
                features.cutout = false;
            }
        }

        /// <summary>
        /// Same rule as SetISOStripe with the two stripes swapped.
        /// </summary>
        private void SetJISStripe()
        {
            if (features.JISstripe && features.ISOstripe)
            {
                features.ISOstripe = false;
            }
            if (features.JISstripe && features.cutout)
            {
                features.cutout = false;
            }
        }

        /// <summary>
        /// The 6-pin and 8-pin chips exclude each other, and the one just enabled clears the other.
        /// </summary>
        private void SetSmartChip6Pin()
        {
            if (features.smartChip6pin && features.smartChip8pin)
            {
                features.smartChip8pin = false;
            }
        }

        private void SetSmartChip8Pin()
        {
            if (features.smartChip8pin && features.smartChip6pin)
            {
                features.smartChip6pin = false;
            }
        }

        /// <summary>
        /// Reads every *.card file in Resources/CardSamples under the application base directory. A
        /// missing folder leaves the list empty. An exception stops the loop and is logged, keeping
        /// the samples already added.
        /// </summary>
        private void LoadSampleDesigns()
        {
            try
            {
                var resourcesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "CardSamples");
                if (Directory.Exists(resourcesPath))
                {
                    foreach (var file in Directory.GetFiles(resourcesPath, "*.card"))
                    {
                        var cardFile = CardFileManager.Read(file);
                        _sampleCardDesigns.Add(cardFile);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error loading sample designs", ex);
            }
        }

        /// <summary>
        /// Only records the selection and re-renders; RenderSampleDesigns highlights by comparing
        /// names.
        /// </summary>
        private void SelectSampleCard(CardFile cardFile)
        {
            _selectedSampleCard = cardFile;
            StateHasChanged();
        }

        /// <summary>
        /// Used by the sample button and by double-clicking a sample. A blank name means nothing
        /// usable is selected, so it returns before any analytics or navigation.
        /// </summary>
        private void GoToDesignerWithSample(CardFile file)
        {
            if(string.IsNullOrWhiteSpace(file.name))
            {
                return;
            }

            // Only the JSON and preview are copied into a fresh CardFile, so the sample's name and
            // any other members are not carried into the opened card.
            var newFileUse = new CardFile
            {
                json = file.json,
                base64preview = file.base64preview
            };

            // The analytics event carries the original sample's name, even though the copy has
            // none.
            this.AnalyticsService?.TrackEvent("Sample_Card_Design", file.name);

            CardFileManager.OpenSampleCard(newFileUse);

            NavManager.NavigateTo("/carddesign/designer");
        }

        /// <summary>
        /// Scales pixel sizes to 15% and rounds down for the preview box. For example, widthPixels
        /// 1011 gives 151.65, which becomes "width: 151px;".
        /// </summary>
        private string GetCardTypeCSS(CardType type)
        {
            string width = $"width: {Math.Floor(type.widthPixels * 0.15)}px;";
            string height = $"height: {Math.Floor(type.heightPixels * 0.15)}px;";
            string color = "background-color: white;";

            return width + height + color;
        }

        /// <summary>
        /// Sequence numbers here are fixed per call site, as Blazor's diffing expects. Each helper
        /// opens its own region, so its numbering restarts at 0 and cannot clash with the numbers
        /// used here.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card-page");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "card-tab-container");

            // All three tabs use the same helper. Its click handler only changes currentTab, and
            // the highlighted tab gets a connector element.
            RenderTab(builder, 4, DesignerHomePageTab.New, "card-design-new-design", IconName.FileEarmarkPlus, Localizations.NewDesign);
            RenderTab(builder, 5, DesignerHomePageTab.Recent, "card-design-recent-design", IconName.ClockHistory, Localizations.RecentDesigns);
            RenderTab(builder, 6, DesignerHomePageTab.Samples, "card-design-sample-design", IconName.FileEarmarkImage, Localizations.SampleDesigns);

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "panel card-tab-content");
            builder.AddAttribute(9, "style", "flex: 1; padding-top: 0; padding-bottom: 0");
            // The whole "open design" panel is the click target and calls OpenFromFile directly.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenFromFile));
            builder.AddAttribute(11, "id", "card-design-open-design");
            builder.OpenComponent<Icon>(12);
            builder.AddComponentParameter(13, "Name", IconName.Folder2Open);
            builder.AddComponentParameter(14, "Class", "tab-icon");
            builder.CloseComponent();
            builder.OpenElement(15, "p");
            builder.AddAttribute(16, "class", "tab-title");
            builder.AddContent(17, Localizations.OpenDesign);
            builder.CloseElement();
            builder.OpenElement(18, "p");
            builder.AddAttribute(19, "class", "tab-sub-title");
            builder.AddContent(20, ".card");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "panel card-content-panel");
            // Exactly one content branch is rendered, matching currentTab.
            if (currentTab == DesignerHomePageTab.Recent)
            {
                RenderRecentDesigns(builder, 23);
            }
            else if (currentTab == DesignerHomePageTab.New)
            {
                RenderNewDesign(builder, 24);
            }
            else if (currentTab == DesignerHomePageTab.Samples)
            {
                RenderSampleDesigns(builder, 25);
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// The lambda captures this call's tab parameter, so each panel switches to its own tab.
        /// The connector markup is added only to the active tab.
        /// </summary>
        private void RenderTab(RenderTreeBuilder builder, int sequence, DesignerHomePageTab tab, string id, IconName icon, string title)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "panel");
            builder.AddAttribute(2, "style", "flex: 1");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTab(tab)));
            builder.AddAttribute(4, "id", id);
            if (currentTab == tab)
            {
                builder.AddMarkupContent(5, "<div class=\"panel tab-connector\"></div>");
            }
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "card-tab-content");
            builder.OpenComponent<Icon>(8);
            builder.AddComponentParameter(9, "Name", icon);
            builder.AddComponentParameter(10, "Class", "tab-icon");
            builder.CloseComponent();
            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "tab-title");
            builder.AddContent(13, title);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Asks the service for the recent files on every render, so removals and reloads appear
        /// without extra state here.
        /// </summary>
        private void RenderRecentDesigns(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            var recentFiles = CardFileManager.GetRecentFiles();
            if (recentFiles.Any())
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "recent-files-panel");
                foreach (var recentFile in recentFiles)
                {
                    // Every item reuses sequence 2 with no key, so Blazor matches the
                    // RecentCardFile components by position when the list changes.
                    builder.OpenComponent<RecentCardFile>(2);
                    builder.AddComponentParameter(3, "RecentCard", recentFile);
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "no-files-found");
                builder.OpenElement(6, "p");
                builder.AddContent(7, Localizations.NoRecentCardDesignsFound);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseRegion();
        }

        /// <summary>
        /// Lists the card types as clickable boxes, followed by the features panel once a type is
        /// selected and then the create button.
        /// </summary>
        private void RenderNewDesign(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card-type-select");
            foreach (var type in CardType.AllTypes)
            {
                // A type is skipped only when all three hold: the show-all setting is off,
                // printers reported at least one prefix, and this type's prefix is not among them.
                // With no printers connected, every type is shown.
                if (!SettingsManager.Current.ShowAllCardSizes && !compatibleCardTypes.Contains(type.namePrefix) && compatibleCardTypes.Count != 0)
                {
                    continue;
                }

                // Re-read on each render, so a change of units, followed by SettingsUpdated's
                // re-render, shows the new size text.
                string sizeText = type.GetSizeString(SettingsManager.Current.UnitsOfMeasurement);

                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "card-type " + (type.selected ? "selected" : "unselected"));
                builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClickedCardType(type)));
                // A double-click first delivers the click events, so ClickedCardType selects the
                // type before GoToDesignerBlank runs.
                builder.AddAttribute(5, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToDesignerBlank));
                builder.AddAttribute(6, "title", type.name + Environment.NewLine + sizeText);
                builder.AddAttribute(7, "id", "card-type-" + type.namePrefix.ToLower());

                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "card-dimension-box");
                builder.AddAttribute(10, "style", GetCardTypeCSS(type));
                builder.CloseElement();

                builder.OpenElement(11, "div");
                builder.OpenElement(12, "h6");
                builder.AddAttribute(13, "class", "card-type-name");
                builder.AddContent(14, type.name);
                builder.CloseElement();
                builder.OpenElement(15, "h6");
                builder.AddAttribute(16, "class", "card-type-measurements");
                builder.AddContent(17, sizeText);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            // Hidden until a type is clicked, because the panel's availability flags are only set
            // in ClickedCardType.
            if (!noneSelected)
            {
                RenderFeaturesPanel(builder, 18);
            }

            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "class", "action-btn action-btn-lg action-btn-lg-text-small create-design-button");
            // A boolean attribute: Blazor omits disabled when noneSelected is false.
            builder.AddAttribute(21, "disabled", noneSelected);
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToDesignerBlank));
            builder.AddAttribute(23, "id", "create-new-design-button");
            builder.OpenComponent<Icon>(24);
            builder.AddComponentParameter(25, "Name", IconName.PlusCircle);
            builder.AddComponentParameter(26, "Class", "action-btn-lg-icon");
            builder.CloseComponent();
            builder.AddMarkupContent(27, " ");
            builder.AddContent(28, Localizations.CreateNewDesign);
            builder.CloseElement();

            builder.CloseRegion();
        }

        /// <summary>
        /// Non-CR80 switches are still rendered but get the feature-disabled class. Each toggle
        /// callback assigns its flag, then calls the matching setter so conflicting features are
        /// switched off in the same event.
        /// </summary>
        private void RenderFeaturesPanel(RenderTreeBuilder builder, int sequence)
        {
            const string separator = "<div class=\"vertical-seperator\"></div>";
            string cr80FeatureClass = "feature " + (showCR80Features ? string.Empty : "feature-disabled");

            builder.OpenRegion(sequence);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "features-panel");

            // The warning box appears only for the Xtended140 size.
            if (xtended140selected)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "warning-message-container");
                builder.OpenComponent<Icon>(4);
                builder.AddComponentParameter(5, "Name", IconName.ExclamationTriangleFill);
                builder.AddComponentParameter(6, "Size", IconSize.x4);
                builder.AddComponentParameter(7, "Color", IconColor.Warning);
                builder.CloseComponent();
                builder.OpenElement(8, "p");
                builder.AddContent(9, Localizations.Xtended140Monochrome);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "features-list");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "small-screen-columns");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "feature-pair");
            // Double-sided is greyed out when the chosen type does not allow it; ClickedCardType
            // has already cleared the value in that case.
            RenderFeatureSwitch(builder, 16, "feature " + (showDoubleSidedOption ? string.Empty : "feature-disabled"), Localizations.DoubleSided, "card-feature-double-sided", features.doubleSided, value => features.doubleSided = value);
            RenderFeatureSwitch(builder, 17, "feature", Localizations.Portrait, "card-feature-portrait", features.portrait, value => features.portrait = value);
            builder.CloseElement();

            builder.AddMarkupContent(18, separator);

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "feature-pair");
            RenderFeatureSwitch(builder, 21, "feature", Localizations.DarkCard, "card-feature-dark-card", features.darkCard, value => features.darkCard = value);
            // Assigns first, then SetCutout clears any magnetic stripe, so the cutout stays on.
            RenderFeatureSwitch(builder, 22, "feature", Localizations.Cutout, "card-feature-cutout", features.cutout, value =>
            {
                features.cutout = value;
                SetCutout();
            });
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(23, separator);

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "small-screen-columns");

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "feature-pair");
            // ISO and JIS switches each clear the other stripe and the cutout through their
            // setters.
            RenderFeatureSwitch(builder, 28, cr80FeatureClass, Localizations.ISOMagStripe, "card-feature-iso-mag-stripe", features.ISOstripe, value =>
            {
                features.ISOstripe = value;
                SetISOStripe();
            });
            RenderFeatureSwitch(builder, 29, cr80FeatureClass, Localizations.JIS2MagStripe, "card-feature-jis2-mag-stripe", features.JISstripe, value =>
            {
                features.JISstripe = value;
                SetJISStripe();
            });
            builder.CloseElement();

            builder.AddMarkupContent(30, separator);

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "feature-pair");
            // The two chip switches exclude each other through SetSmartChip6Pin and
            // SetSmartChip8Pin.
            RenderFeatureSwitch(builder, 33, cr80FeatureClass, Localizations._6PinSmartChip, "card-feature-6-pin-smart-chip", features.smartChip6pin, value =>
            {
                features.smartChip6pin = value;
                SetSmartChip6Pin();
            });
            RenderFeatureSwitch(builder, 34, cr80FeatureClass, Localizations._8PinSmartChip, "card-feature-8-pin-smart-chip", features.smartChip8pin, value =>
            {
                features.smartChip8pin = value;
                SetSmartChip8Pin();
            });
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(35, separator);

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "small-screen-columns");
            RenderFeatureSwitch(builder, 38, cr80FeatureClass, Localizations.HoloPatch, "card-feature-holopatch", features.holopatch, value => features.holopatch = value);
            builder.CloseElement();

            builder.CloseElement();

            builder.CloseElement();

            builder.CloseRegion();
        }

        /// <summary>
        /// A hand-written checkbox binding. BindConverter formats the current value for checked,
        /// CreateBinder parses the change event into a bool for setValue, and
        /// SetUpdatesAttributeName marks checked as updated by that event so the renderer keeps the
        /// browser's checkbox state in step.
        /// </summary>
        private void RenderFeatureSwitch(RenderTreeBuilder builder, int sequence, string cssClass, string label, string id, bool value, Action<bool> setValue)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", cssClass);
            builder.OpenElement(2, "p");
            builder.AddContent(3, label);
            builder.CloseElement();
            builder.OpenElement(4, "label");
            builder.AddAttribute(5, "class", "switch");
            builder.OpenElement(6, "input");
            builder.AddAttribute(7, "type", "checkbox");
            builder.AddAttribute(8, "id", id);
            builder.AddAttribute(9, "checked", BindConverter.FormatValue(value));
            builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(11, "<span class=\"slider round\"></span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Draws the sample previews in a grid, with a create button below that stays disabled
        /// until a sample with a non-blank name is selected.
        /// </summary>
        private void RenderSampleDesigns(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-column h-100");
            builder.AddAttribute(2, "style", "justify-content: space-between;");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "sample-design-grid");
            foreach (var sampleCard in _sampleCardDesigns)
            {
                builder.OpenElement(5, "div");
                // Highlighting compares names, so samples sharing a name would all appear selected
                // together.
                builder.AddAttribute(6, "class", "sample-design-wrapper " + (sampleCard.name == _selectedSampleCard.name ? "selected" : "unselected"));
                builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectSampleCard(sampleCard)));
                builder.AddAttribute(8, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToDesignerWithSample(sampleCard)));
                builder.OpenElement(9, "img");
                builder.AddAttribute(10, "class", "sample-design-image");
                builder.AddAttribute(11, "draggable", "false");
                // The stored preview string is used directly as the image source.
                builder.AddAttribute(12, "src", sampleCard.base64preview);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "class", "action-btn action-btn-lg action-btn-lg-text-small create-design-button");
            // Reads _selectedSampleCard when clicked, not when rendered, so it uses the latest
            // selection.
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToDesignerWithSample(_selectedSampleCard)));
            builder.AddAttribute(16, "disabled", !_hasSelectedSampleCard);
            builder.OpenComponent<Icon>(17);
            builder.AddComponentParameter(18, "Name", IconName.PlusCircle);
            builder.AddComponentParameter(19, "Class", "action-btn-lg-icon d-block");
            builder.CloseComponent();
            builder.AddMarkupContent(20, " ");
            builder.AddContent(21, Localizations.CreateFromSample);
            builder.CloseElement();

            builder.CloseElement();

            builder.CloseRegion();
        }
    }
}
