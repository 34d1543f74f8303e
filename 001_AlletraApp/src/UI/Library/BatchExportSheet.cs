/*
 * Shows a modal export sheet over a host grid for one or more projects, where the user sets
 * format, frame rate, output size and quality while the estimated export time and size are kept on
 * screen. The options live in one local that the pickers read through closures. Each change goes
 * through refresh, which stores and saves the options and calls binder.Refresh. Closing removes
 * the overlay and clears the binder. The export button runs choose, which picks a destination,
 * checks free disk space, closes the sheet, hands the work to BatchExport.Shared and then calls
 * started.
 */
namespace Alletra.App.UI.Library;

using System.IO;
using Windows.Storage.Pickers;
using Alletra.App.Theme;
using Alletra.App.UI.Editor;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using static Theme.UI;
using static Theme.Tokens;


static class BatchExportSheet
{
    /// <summary>
    /// leftOut is the number of empty projects already dropped from projects, and it is only used
    /// for the notice. started runs only after an export has been handed off, and not on cancel.
    /// </summary>
    public static void Show( Grid host,
                             IReadOnlyList<ProjectSummary> projects,
                             int leftOut,
                             Action started )
    {
        // Starts from the saved options as passed through ExportSheet.FitPlan. The closures below
        // reassign this local, so each picker and estimate reads the latest value.
        var options = ExportSheet.FitPlan( ExportSheet.LoadOptions() );
        var binder = new Binder();
        var overlay = new Grid { Background = BlackAt( .3 ) };

        var panel = new Border {
            Width = 480,
            Padding = new( 24 ),
            CornerRadius = new( 14 ),
            Background = Tokens.Panel,
            BorderBrush = Hairline,
            BorderThickness = new( 1 ),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow(),
            Translation = new( 0, 0, 32 )
        };
        // Marking taps inside the panel as handled keeps them from reaching the overlay's Tapped
        // handler, which closes the sheet.
        panel.Tapped += ( _, e ) => e.Handled = true;

        overlay.Children.Add( panel );
        // Spanning 100 rows and columns lets the overlay cover a host grid of any layout up to
        // that size.
        Grid.SetRowSpan( overlay, 100 );
        Grid.SetColumnSpan( overlay, 100 );
        host.Children.Add( overlay );

        bool single = projects.Count == 1;

        void close()
        {
            host.Children.Remove( overlay );
            // Clears the callbacks registered on the binder once the sheet is gone.
            binder.Clear();
        }

        overlay.Tapped += (_, _) => close();

        // These are assigned further down, before recalc is added to the binder, so recalc never
        // sees them null.
        TextBlock time = null!, size = null!;

        void recalc()
        {
            var (bytes, seconds) = BatchExport.Estimate( projects, options );
            time.Text = ExportSheet.FormatDuration( seconds );
            size.Text = ExportSheet.FormatBytes( bytes );
        }

        // Saving here means the next sheet opens with the same choices.
        void refresh( ExportOptions o )
        {
            options = o;
            ExportSheet.SaveOptions( o );
            binder.Refresh();
        }

        async Task choose()
        {
            var xamlRoot = host.XamlRoot;
            // Does nothing when billing rejects the current options or the sheet is no longer in a
            // XAML tree.
            if ( !Billing.Shared.AllowsExport( options ) || xamlRoot is not { } ) return;

            // WinUI desktop pickers need the owner window handle through InitializeWithWindow
            // before they are shown.
            var handle = InspectorWindow.Handle( xamlRoot );
            string? suggestedPath = null;
            string? folderPath;

            // A single project is one file, so save it like any file.
            if ( single )
            {
                var save = new FileSavePicker {
                    SuggestedStartLocation = PickerLocationId.Downloads,
                    SuggestedFileName = ExportSheet.SafeName( projects[0].Name )
                };
                // Only the extension that matches the current format is offered.
                if ( options.Format == ExportOptions.FormatKind.Gif )
                    save.FileTypeChoices.Add( "GIF animation", [".gif"] );
                else
                    save.FileTypeChoices.Add( "MPEG-4 video", [".mp4"] );
                InitializeWithWindow.Initialize( save, handle );

                var file = await save.PickSaveFileAsync();
                // Cancelling the picker returns and leaves the sheet open.
                if ( file is null ) return;
                suggestedPath = file.Path;
                folderPath = Path.GetDirectoryName( suggestedPath );
            }
            else
            {
                // Several projects each become a file of their own, so pick where they all go.
                var picker = new FolderPicker {
                    SuggestedStartLocation = PickerLocationId.Downloads,
                    FileTypeFilter = { "*" }
                };
                InitializeWithWindow.Initialize( picker, handle );

                var folder = await picker.PickSingleFolderAsync();
                if ( folder is null ) return;
                folderPath = folder.Path;
            }

            // Make sure they all fit first; the exports themselves would fail without these bytes.
            long needed = (long) ( BatchExport.Estimate( projects, options ).Bytes * 1.2 ) + 200_000_000;
            // Any exception while reading free space or showing the dialog is swallowed, and the
            // export goes ahead without the check.
            try
            {
                long free = new DriveInfo( Path.GetPathRoot( folderPath )! ).AvailableFreeSpace;

                // For example, an estimate of 1,000,000,000 bytes needs 1,400,000,000 bytes, so a
                // drive with 1,300,000,000 bytes free brings up the dialog.
                if ( needed > free )
                {
                    var more = await new ContentDialog {
                        Title = "Not enough disk space for " + ( single ? "this export" : "these exports" ),
                        Content = $"They need about {ExportSheet.FormatBytes( needed )}, and " +
                                  $"{ExportSheet.FormatBytes( free )} is free on that drive. " +
                                  $"Free up space, choose another drive, or pick a smaller size or quality.",
                        PrimaryButtonText = "Export Anyway",
                        CloseButtonText = "Cancel",
                        DefaultButton = ContentDialogButton.Close,
                        XamlRoot = xamlRoot,
                        RequestedTheme = Tokens.ElementTheme
                    }.ShowAsync();
                    // Only Export Anyway continues. Cancel or dismissing the dialog leaves the
                    // sheet open.
                    if ( more != ContentDialogResult.Primary ) return;
                }
            }
            catch ( Exception ) { }

            close();
            // For a single export, any file already at the chosen path is removed before
            // exporting, and an IOException from that is ignored.
            if ( suggestedPath is not null )
                try { File.Delete( suggestedPath ); } catch ( IOException ) { }
            // suggestedPath is null for folder exports, so only the single case passes a file
            // path.
            BatchExport.Shared.Start( projects, options, folderPath, suggestedPath );
            started();
        }

        var stack = VStack( 18 );
        stack.Children.Add( Theme.UI.Row( Text( single ? "Export" : $"Export {projects.Count} projects", 20, Bold ),
            SecondaryButton( "", close, symbol: "xmark" ), 8 ) );

        // Grammar follows the count. With 1 the note reads "1 empty project has … was left out",
        // and with 3 it reads "3 empty projects have … were left out".
        if ( leftOut > 0 )
            stack.Children.Add( Wrap( Text( $"{leftOut} empty project{( leftOut == 1 ? " has" : "s have" )} " +
                $"nothing to export and {( leftOut == 1 ? "was" : "were" )} left out.", 11.5, color: SecondaryText ) ) );

        // Format
        stack.Children.Add( Row( "Export as", ChipPicker( binder,
            Enum.GetValues<ExportOptions.FormatKind>(),
            f => f == ExportOptions.FormatKind.Mp4 ? "MP4" : "GIF",
            () => options.Format,
            f => refresh( options.WithFormat( f ) ) ) ) );

        // Frame rate
        stack.Children.Add( Row( "Frame rate", InspectorParts.Region( binder,
            () => options.Format,
            inner => options.Format == ExportOptions.FormatKind.Gif
                ? ChipPicker( inner, ExportOptions.GifRates, r => $"{r} FPS", () => options.GifFps, r => refresh( options with { GifFps = r } ) )
                : ChipPicker( inner, ExportOptions.Mp4Rates, r => $"{r} FPS", () => options.Fps, r => refresh( options with { Fps = r } ) ) ) ) );

        // Size
        stack.Children.Add( Row( "Output size", InspectorParts.Region( binder,
            () => ( Billing.ExportHeightLimit, options.Format ),
            inner => ChipPicker( inner, options.OfferedHeights, h => ExportOptions.SizeLabel( h, Billing.ExportHeightLimit ),
                () => options.OutputHeight, h =>
                {
                    // GIF heights are always accepted, and MP4 heights only when billing allows
                    // them. Otherwise the tap is ignored and the current height stays selected.
                    if ( options.Format == ExportOptions.FormatKind.Gif || Billing.Shared.AllowsExport( h ) )
                        refresh( options with { Height = h } );
                } ) ) ) );

        // Quality
        stack.Children.Add( InspectorParts.Region( binder, () => options.Format, inner =>
        {
            // Quality applies only to MP4, so for GIF this region builds no content.
            if ( options.Format != ExportOptions.FormatKind.Mp4 ) return null;
            var detail = Wrap( Text( "", 11, color: SecondaryText ) );
            // Registered on the region's binder so the description follows the selected quality.
            inner.Add( () => detail.Text = ExportOptions.Detail( options.Quality ) );
            return Row( "Quality", VStack( 4,
                ChipPicker( inner, Enum.GetValues<ExportOptions.QualityKind>(),
                    ExportOptions.Title, () => options.Quality,
                    q => refresh( options with { Quality = q } ) ),
                detail ) );
        } ) );

        // Estimates
        time = Text( "", 13, Semibold, null, true );
        size = Text( "", 13, Semibold, null, true );
        // recalc joins the binder only now that both text blocks exist.
        binder.Add( recalc );

        // The branding row is added only when BrandingRow.Needed is true.
        if ( BrandingRow.Needed )
            stack.Children.Add( BrandingRow.Build( binder ) );

        stack.Children.Add( new Border {
            Padding = new( 12 ),
            CornerRadius = new( 10 ),
            Background = PrimaryAt( 0.05 ),
            Child = HStack( 18,
                Estimate( "clock", "Estimated export time", time ),
                Estimate( "internaldrive", "Estimated size", size ) ) } );


        // The label depends on whether a file or a folder will be picked. The button starts choose
        // without awaiting it.
        var export = AccentButton( single ? "Export to file" : "Choose Folder…", () => _ = choose() );
        export.Padding = new( 28, 0, 28, 0 );

        var cancel = SecondaryButton( "Cancel", close );
        cancel.HorizontalAlignment = HorizontalAlignment.Left;
        cancel.Padding = new( 18, 0, 18, 0 );

        cancel.HorizontalAlignment = HorizontalAlignment.Left;

        stack.Children.Add( Theme.UI.Row( cancel, export, 8 ) );

        panel.Child = stack;
    }

    /// <summary>
    /// Differs from Theme.UI.Row, which is why those calls are qualified. It puts the title in a
    /// fixed 84-wide column and the content in the remaining space. The title sits 4 down from the
    /// top so it lines up with the first line of taller content.
    /// </summary>
    static FrameworkElement Row( string title, FrameworkElement content )
    {
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add( new() { Width = new( 84 ) } );
        grid.ColumnDefinitions.Add( new() { Width = new( 1, GridUnitType.Star ) } );

        var label = Text( title, 13, color: SecondaryText );
        label.VerticalAlignment = VerticalAlignment.Top;
        label.Margin = new( 0, 4, 0, 0 );
        grid.Children.Add( label );

        Grid.SetColumn( content, 1 );
        content.HorizontalAlignment = HorizontalAlignment.Left;
        grid.Children.Add( content );
        return grid;
    }

    /// <summary>
    /// Builds one estimate tile: an icon beside a small title stacked over the text block that
    /// recalc updates.
    /// </summary>
    static FrameworkElement Estimate( string symbol, string title, TextBlock value ) =>
        HStack( 8,
            Icon( symbol, 13, SecondaryText ),
            VStack( 1, Text( title, 10, color: SecondaryText ), value ) );
}
