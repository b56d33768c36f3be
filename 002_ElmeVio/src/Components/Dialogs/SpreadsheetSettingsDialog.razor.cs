/*
 * Background-image handlers for the spreadsheet settings dialog: one picks a BMP, checks its size
 * with Ralrovia, then records its name and applies it; the other clears it. Both notify
 * OnImageChanged.
 */
using MagSharp;
using Microsoft.AspNetCore.Components;
using System.IO;

namespace ElmeVio.Components.Dialogs
{
    public partial class SpreadsheetSettingsDialog : ComponentBase
    {
        private void OnBackgroundSelected()
        {
            if (SheetDataModel is null)
            {
                return;
            }

            var path = ElmeVio.FilePickers.FileOpenPicker.Show("BMP files (*.bmp)|*.bmp");
            if (string.IsNullOrEmpty(path))
                return;

            // A wrong size stops here with a toast naming the expected size from TopPrinter,
            // leaving settings unchanged.
            if (!Ralrovia.IsBmpCorrectSize(path))
            {
                ToastService.Notify(new()
                {
                    Heading = "Invalid image size",
                    Type = BlazorBootstrap.ToastType.Danger,
                    Message = $"Please ensure the background image is {SheetDataModel.TopPrinter.CardLength} x {SheetDataModel.TopPrinter.CardWidth} pixels.",
                });

                return;
            }

            // Only the file name is stored; the full path goes to Ralrovia with the card
            // dimensions.
            SheetDataModel.Settings.BackgroundName = System.IO.Path.GetFileName(path);
            Ralrovia.SetBackground(path, SheetDataModel.TopPrinter.CardLength, SheetDataModel.TopPrinter.CardWidth);

            OnImageChanged.InvokeAsync();
        }

        private void OnClearBackgroundSelected()
        {
            if (SheetDataModel is null)
            {
                return;
            }

            // Clears the applied background before blanking the stored name.
            Ralrovia.ClearBackground();

            SheetDataModel.Settings.BackgroundName = string.Empty;

            OnImageChanged.InvokeAsync();
        }
    }
}
