/*
 * Lays out one row of gallery tiles, rebuilding the grid whenever its DataContext changes. Like
 * FavoriteRowControl, it makes one star column per ColumnCount and one GalleryTileControl per
 * tile, with 9-unit inner margins and flush outer edges, and leaves the grid empty for any other
 * context or an empty row.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

internal sealed class GalleryRowControl : Grid
{
    public GalleryRowControl()
    {
        Margin = new Thickness(14, 7, 14, 7);
        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        DataContextChanged += (_, _) => Rebuild();
    }

    private void Rebuild()
    {
        Children.Clear();
        ColumnDefinitions.Clear();
        if (DataContext is not GalleryRowViewModel row || row.Tiles.Count == 0)
            return;

        // Columns follow ColumnCount rather than the tile count, so partly filled rows keep
        // full-row tile widths.
        for (var index = 0; index < row.ColumnCount; index++)
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (var index = 0; index < row.Tiles.Count; index++)
        {
            var tile = new GalleryTileControl
            {
                DataContext = row.Tiles[index],
                Margin = new Thickness(index == 0 ? 0 : 9, 0, index == row.Tiles.Count - 1 ? 0 : 9, 0),
            };
            Grid.SetColumn(tile, index);
            Children.Add(tile);
        }
    }
}
