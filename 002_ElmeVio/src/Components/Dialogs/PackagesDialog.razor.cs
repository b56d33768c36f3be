/*
 * Lists open-source packages grouped by author, read from Resources/PackageInfo.xml under the
 * application base directory, with a button that raises OnClose. OnInitialized loads the file once
 * into a dictionary keyed by author name. Each AuthorList element becomes one entry holding its
 * Package elements, and BuildRenderTree walks that dictionary to render a heading per author and
 * name, version and license link per package. A load error is logged and leaves whatever entries
 * were gathered before it.
 */
using log4net;
using ElmeVio.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Xml.Linq;
using System.IO;

namespace ElmeVio.Components.Dialogs;

public class PackagesDialog : ComponentBase
{
    private const string ScopeAttribute = "b-x3jsobkvsx";

    /// <summary>
    /// Keyed by the AuthorName attribute; each value holds that author's packages in document
    /// order.
    /// </summary>
    private Dictionary<string, List<PackageInfo>> _openSourceEntries { get; set; } = [];
    private ILog _logger = LogManager.GetLogger(typeof(PackagesDialog));

    [Parameter]
    public EventCallback OnClose { get; set; }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        ImportPackages();
    }

    private void ImportPackages()
    {
        try
        {
            // Resolved against AppContext.BaseDirectory, so the file must ship alongside the
            // application output.
            var packagesFilePath = Path.Combine(AppContext.BaseDirectory, "Resources", "PackageInfo.xml");

            var document = XDocument.Load(packagesFilePath);
            // Descendants matches AuthorList elements at any depth, not only direct children of
            // the root.
            var elements = document.Descendants("AuthorList");

            foreach (var authorList in elements)
            {
                // A missing attribute becomes an empty string here and for every package attribute
                // below, so the entry still renders, just blank.
                var authorName = authorList.Attribute("AuthorName")?.Value ?? string.Empty;

                var packages = new List<PackageInfo>();

                foreach (var package in authorList.Descendants("Package"))
                {
                    var packageName = package.Attribute("PackageName")?.Value ?? string.Empty;
                    var version = package.Attribute("Version")?.Value ?? string.Empty;
                    var url = package.Attribute("Url")?.Value ?? string.Empty;

                    packages.Add(new PackageInfo { AuthorName = authorName, PackageName = packageName, Version = version, Url = url });
                }

                // Add throws on a repeated author name (two unnamed authors included); the catch
                // below then skips every later author, but entries added earlier stay.
                _openSourceEntries.Add(authorName, packages);
            }
        }
        catch (Exception ex)
        {
            // The dialog still opens and shows whatever loaded before the error.
            _logger.Error("Error importing open source partner package information.", ex);
        }
    }

    /// <summary>
    /// The callback's task is not awaited.
    /// </summary>
    private void Close() => OnClose.InvokeAsync();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-column list-wrapper");
        builder.AddAttribute(2, ScopeAttribute);

        foreach (var entry in _openSourceEntries)
        {
            builder.OpenElement(3, "h6");
            builder.AddAttribute(4, ScopeAttribute);
            builder.AddContent(5, entry.Key);
            builder.CloseElement();

            foreach (var package in entry.Value)
            {
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "d-flex flex-column");
                builder.AddAttribute(8, ScopeAttribute);

                builder.OpenElement(9, "p");
                builder.AddAttribute(10, "class", "m-0 p-0 detail-text");
                builder.AddAttribute(11, "style", "font-weight: bold");
                builder.AddAttribute(12, ScopeAttribute);
                builder.AddContent(13, package.PackageName);
                builder.CloseElement();

                builder.OpenElement(14, "p");
                builder.AddAttribute(15, "class", "m-0 p-0 detail-text");
                builder.AddAttribute(16, ScopeAttribute);
                builder.AddContent(17, package.Version);
                builder.CloseElement();

                builder.OpenElement(18, "a");
                builder.AddAttribute(19, "class", "m-0 p-0 detail-text");
                // href takes the Url attribute as is; empty when the attribute is missing.
                builder.AddAttribute(20, "href", package.Url);
                builder.AddAttribute(21, ScopeAttribute);
                builder.AddContent(22, Localizations.LicenseInfo);
                builder.CloseElement();

                builder.CloseElement();
            }

            // A rule follows each author's group, including the last one.
            builder.AddMarkupContent(23, "<hr b-x3jsobkvsx>");
        }

        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "m-1 buttons");
        builder.AddAttribute(26, ScopeAttribute);
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "class", "action-btn");
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(30, ScopeAttribute);
        builder.AddContent(31, Localizations.Close);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Flat record for one Package element; AuthorName repeats the dictionary key.
    /// </summary>
    internal struct PackageInfo
    {
        internal string AuthorName { get; set; }
        internal string PackageName { get; set; }
        internal string Version { get; set; }
        internal string Url { get; set; }
    }
}
