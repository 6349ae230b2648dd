/*
 * Adds ReplaceAll, which swaps the whole contents while raising a single Count notification, a
 * single indexer notification and a single Reset notification instead of one event per item.
 */
using System.Collections.Specialized;
using System.ComponentModel;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

internal sealed class RangeObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> items)
    {
        CheckReentrancy();

        // Writing to Items directly skips per-item events, and the notifications after the loop
        // tell bindings to reread everything.
        Items.Clear();
        foreach (var item in items)
            Items.Add(item);

        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
