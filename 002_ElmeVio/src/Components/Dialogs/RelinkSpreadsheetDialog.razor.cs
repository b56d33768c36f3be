/*
 * Shows a dialog that links each front and back card element to a spreadsheet column and reports
 * the final choice to a parent. Every time parameters are set, a working dictionary is rebuilt
 * from the elements' current Column values. The select boxes read from that dictionary through
 * GetColumnMapping and write back through SetColumnMapping. Confirming copies only the non-empty
 * links into a new dictionary and passes it to OnMappingConfirmed. Closing sends null through that
 * same callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using static ElmeVio.Resources.Localizations;

namespace ElmeVio.Components.Dialogs
{
    public class RelinkSpreadsheetDialog : ComponentBase
    {
        /// <summary>
        /// Added as a valueless attribute to the dialog's HTML elements so that CSS isolation
        /// styles apply to them.
        /// </summary>
        private const string CssScope = "b-vtzfg4jcjo";

        [Parameter]
        public List<CardElement> CardElementsFront { get; set; } = new();

        [Parameter]
        public List<CardElement> CardElementsBack { get; set; } = new();

        [Parameter]
        public Data.Spreadsheets.SpreadsheetDataModel Spreadsheet { get; set; }

        [Parameter]
        public EventCallback<Dictionary<Guid, string>> OnMappingConfirmed { get; set; }

        /// <summary>
        /// Keyed by card element Id, with spreadsheet column keys as values; an element with no
        /// entry is not linked.
        /// </summary>
        private Dictionary<Guid, string> columnMappings = new();

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // The dictionary is cleared before it is refilled, so links made in the dialog are
            // replaced by the elements' stored Column values whenever parameters are set again. If
            // an Id appears in both lists, the back value wins because it is written last.
            columnMappings.Clear();
            
            // Initialize with current mappings
            foreach (var element in CardElementsFront)
                columnMappings[element.Id] = element.Column;
            foreach (var element in CardElementsBack)
                columnMappings[element.Id] = element.Column;
        }

        private async Task CloseDialog()
        {
            // A null argument means the dialog closed without a mapping, so handlers of this
            // callback must accept null.
            await OnMappingConfirmed.InvokeAsync(null);
        }

        /// <summary>
        /// Makes two passes over the columns and stops at the first column of either pass that no
        /// element already uses. If neither pass finds one, the element's current link is left
        /// unchanged. The element's own current link counts as used.
        /// </summary>
        private void AutoMapElement(CardElement element)
        {
            // First, try exact name match
            string elementName = element.Name.ToLower();
            string elementType = element.Type.ToLower();
            
            foreach (var column in Spreadsheet.Columns)
            {
                string columnTitle = Spreadsheet.Titles[column.Key].ToLower();
                string columnContentType = column.Value.ToLower();
                
                // Example: an element named "Price" of type "Text" matches a column titled "price"
                // whose content type is "text", but only if that column's key is not already a
                // value in the dictionary.
                if (columnTitle == elementName && columnContentType == elementType && !columnMappings.ContainsValue(column.Key))
                {
                    columnMappings[element.Id] = column.Key;
                    return;
                }
            }
            
            // If no exact match, try type match for unmapped columns
            foreach (var column in Spreadsheet.Columns)
            {
                // The fallback ignores titles, so it takes the first free column whose content
                // type matches, in the dictionary's enumeration order.
                if (column.Value.ToLower() == elementType && !columnMappings.ContainsValue(column.Key))
                {
                    columnMappings[element.Id] = column.Key;
                    break;
                }
            }
        }

        private async Task ConfirmMapping()
        {
            var finalMapping = new Dictionary<Guid, string>();
            
            // Get mappings from both front and back card elements
            foreach (var element in CardElementsFront)
            {
                // Links that are missing or empty are left out, so the receiver gets entries only
                // for linked elements. Those elements must still be in one of the two lists.
                if (columnMappings.TryGetValue(element.Id, out string? value) && !string.IsNullOrEmpty(value))
                {
                    finalMapping[element.Id] = value;
                }
            }
            
            foreach (var element in CardElementsBack)
            {
                if (columnMappings.TryGetValue(element.Id, out string? value) && !string.IsNullOrEmpty(value))
                {
                    finalMapping[element.Id] = value;
                }
            }
            
            await OnMappingConfirmed.InvokeAsync(finalMapping);
        }

        private string GetColumnMapping(CardElement card)
        {
            // An empty string selects the "not linked" option, whose value is empty.
            return columnMappings.TryGetValue(card.Id, out string? mapping) ? mapping : string.Empty;
        }

        private void SetColumnMapping(CardElement card, string fieldLetter)
        {
            // A blank choice, such as the "not linked" option, removes the entry instead of
            // storing an empty string.
            if (string.IsNullOrWhiteSpace(fieldLetter))
            {
                columnMappings.Remove(card.Id);
            }
            else
            {
                columnMappings[card.Id] = fieldLetter;
            }
        }

        private static string GetElementTypeString(CardElement element)
        {
            // The match is case-sensitive, unlike the column-type comparisons. Every barcode
            // symbology shares one label, and any other type shows the Unknown label.
            return element.Type switch
            {
                "Text" => Text,
                "QRCode" => QRCode,
                "PlaceholderImage" => ElmeVio.Resources.Localizations.Image,
                "code11" => Barcode,
                "code39" => Barcode,
                "code93" => Barcode,
                "code128" => Barcode,
                "ean13" => Barcode,
                "ean8" => Barcode,
                "rationalizedCodabar" => Barcode,
                _ => Unknown
            };
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "relink-container");
            builder.AddAttribute(2, CssScope);

            builder.OpenElement(3, "h4");
            builder.AddAttribute(4, CssScope);
            builder.AddContent(5, RelinkPlaceholderObjects);
            builder.CloseElement();

            builder.OpenComponent<BlazorBootstrap.Icon>(6);
            builder.AddComponentParameter(7, "Name", BlazorBootstrap.IconName.XLg);
            builder.AddComponentParameter(8, "Class", "highlight-on-hover close-icon");
            builder.AddComponentParameter(9, "title", Close);
            builder.AddComponentParameter(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
            builder.CloseComponent();

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "map-fields-list");
            builder.AddAttribute(13, CssScope);

            // Each region gives a BuildSideSection call its own sequence-number space. Both calls
            // reuse the numbers 0 to 31, and without regions the render diff could mix up the
            // front and back output.
            builder.OpenRegion(14);
            BuildSideSection(builder, CardElementsFront, Front);
            builder.CloseRegion();

            builder.OpenRegion(15);
            BuildSideSection(builder, CardElementsBack, Back);
            builder.CloseRegion();

            builder.CloseElement();

            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "class", "action-btn continue-btn");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmMapping));
            builder.AddAttribute(19, CssScope);
            builder.AddContent(20, Continue);
            builder.CloseElement();

            builder.CloseElement();
        }

        private void BuildSideSection(RenderTreeBuilder builder, List<CardElement> elements, string sideName)
        {
            // An empty side renders nothing, not even its header row.
            if (elements.Count == 0)
                return;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "field-pair");
            builder.AddAttribute(2, CssScope);
            builder.OpenElement(3, "h5");
            builder.AddAttribute(4, "style", "flex: 1.5");
            builder.AddAttribute(5, CssScope);
            builder.AddContent(6, $"{PlaceholderObjects} ({sideName})");
            builder.CloseElement();
            builder.AddMarkupContent(7, $"<div style=\"flex: 0.5\" {CssScope}></div>");
            builder.OpenElement(8, "h5");
            builder.AddAttribute(9, "style", "flex: 1");
            builder.AddAttribute(10, CssScope);
            builder.AddContent(11, Columns);
            builder.CloseElement();
            builder.CloseElement();

            // No key is set on these rows, so across renders they are matched by position in the
            // list.
            foreach (var element in elements)
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "field-pair");
                builder.AddAttribute(14, CssScope);

                builder.OpenElement(15, "p");
                builder.AddAttribute(16, CssScope);
                builder.AddContent(17, $"{element.Name} ({GetElementTypeString(element)})");
                builder.CloseElement();

                builder.AddMarkupContent(18, $"<hr {CssScope}>");

                builder.OpenElement(19, "select");
                builder.AddAttribute(20, "class", "rounded-input");
                builder.AddAttribute(21, "value", GetColumnMapping(element));
                // A null event value becomes an empty string, which SetColumnMapping treats as
                // unlinking.
                builder.AddAttribute(22, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetColumnMapping(element, e.Value?.ToString() ?? string.Empty)));
                builder.AddAttribute(23, CssScope);

                builder.OpenElement(24, "option");
                builder.AddAttribute(25, "value");
                builder.AddAttribute(26, CssScope);
                builder.AddContent(27, NotLinked);
                builder.CloseElement();

                foreach (var column in Spreadsheet.GetAllColumnTitles())
                {
                    // Only columns whose type equals the element's type, ignoring case, are
                    // offered. A Text element never lists an image or barcode column, for example.
                    if (Spreadsheet.GetColumnType(column.Key).ToLower() == element.Type.ToLower())
                    {
                        builder.OpenElement(28, "option");
                        builder.AddAttribute(29, "value", column.Key);
                        builder.AddAttribute(30, CssScope);
                        builder.AddContent(31, column.Value);
                        builder.CloseElement();
                    }
                }

                builder.CloseElement();
                builder.CloseElement();
            }
        }
    }
}
