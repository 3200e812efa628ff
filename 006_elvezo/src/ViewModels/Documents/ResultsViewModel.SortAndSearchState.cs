/*
 * Provides comparison logic for sorting Sound items by the value under the owner's currently
 * sorted column header, honoring the chosen direction, and starts an appending search over the SES
 * library node. It holds a back-reference to the owning view model and reads that view model's
 * sort settings on every comparison.
 */
#pragma warning disable Avalonia1004
#pragma warning disable Avalonia1001
#pragma warning disable Avalonia1005
#pragma warning disable MVVM0001
#pragma warning disable MVVM0002
#pragma warning disable MVVM0004
using elvezo.Database.Domain.Entities;
using elvezo.ViewModels.Tools;
using Dock.Model.Mvvm.Controls;
using System;
using System.ComponentModel;

namespace elvezo.ViewModels.Documents;

public partial class ResultsViewModel : Document
{
    private sealed class SortAndSearchState
    {
        /// <summary>
        /// Must be set before any method runs, since each one dereferences it.
        /// </summary>
        public ResultsViewModel owner;

        /// <summary>
        /// Passed unchanged to DoSESSearch as its count argument.
        /// </summary>
        public long totalCount;

        internal int CompareForSort(Sound x, Sound y)
        {
            object value4 = x.GetValue(owner._sortedDataGridColumn.Header as string);
            object value5 = y.GetValue(owner._sortedDataGridColumn.Header as string);
            // If either value is null the pair compares as equal, so such items keep no defined
            // place.
            if (value4 != null && value5 != null)
            {
                ListSortDirection? sortedDirection = owner._sortedDirection;
                ListSortDirection listSortDirection = ListSortDirection.Ascending;
                // Only an explicit Ascending keeps the argument order; null or Descending swaps
                // them, so ascending 3 vs 5 gives negative and descending gives positive.
                if ((sortedDirection.GetValueOrDefault() == listSortDirection) & sortedDirection.HasValue)
                {
                    // Values of one comparable type compare by their own order; others compare as strings.
                    return CompareValues(value4, value5);
                }
                return CompareValues(value5, value4);
            }
            return 0;
        }

        /// <summary>
        /// Same logic as CompareForSort, exposed separately for the peek sort.
        /// </summary>
        internal int CompareForPeekSort(Sound x, Sound y)
        {
            object value4 = x.GetValue(owner._sortedDataGridColumn.Header as string);
            object value5 = y.GetValue(owner._sortedDataGridColumn.Header as string);
            if (value4 != null && value5 != null)
            {
                ListSortDirection? sortedDirection = owner._sortedDirection;
                ListSortDirection listSortDirection = ListSortDirection.Ascending;
                if ((sortedDirection.GetValueOrDefault() == listSortDirection) & sortedDirection.HasValue)
                {
                    return CompareValues(value4, value5);
                }
                return CompareValues(value5, value4);
            }
            return 0;
        }

        private static int CompareValues(object a, object b)
        {
            if (a.GetType() == b.GetType() && a is IComparable comparable)
            {
                return comparable.CompareTo(b);
            }
            // Mixed types fall back to string order, so 10 vs 9 as int and string compares "10"
            // before "9".
            return a.ToString().CompareTo(b.ToString());
        }

        internal void SearchSesLibrary()
        {
            // Searches only when the library exists, isn't excluded from search and has children.
            if (NodeTreeViewModel.Instance.SESLibrary != null && !NodeTreeViewModel.Instance.SESLibrary.IsExcludeSearch && NodeTreeViewModel.Instance.SESLibrary.Children.Count > 0)
            {
                owner.DoSESSearch(NodeTreeViewModel.Instance.SESLibrary, isNextSearch: false, null, totalCount, isAppend: true);
            }
        }
    }
}
