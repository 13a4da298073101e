/*
 * Extension methods on a WPF DataGrid that read the selected row's group index, test whether the
 * bound items hold any row, and re-run the default collection view of the grid's ItemsSource.
 */
using VALTELIN.ViewModels;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VALTELIN.Extensions
{
    public static class DataGridExtension
    {
        // ビデオフォルダ情報一覧
        public static int GetGroupIndexOfSelectedRow(this DataGrid @this)
        {
            return (@this.SelectedItem as VideoFileData).index;
        }

        // ビデオフォルダ情報一覧
        public static bool IsExistRow<TItem>(this DataGrid @this)
        {
            // A source that is not an IEnumerable<TItem>, or is null, counts as having no rows.
            var items = @this.ItemsSource as IEnumerable<TItem>;
            return items != null && items.Any();
        }

        public static void SetFilter(this DataGrid @this, int filterId)
        {
            // The id goes into the shared settings first, so that value is already stored when the
            // view is refreshed.
            Settings.AppSettings.FileInput.Filter1 = filterId;
            @this.Refresh();
            @this.UpdateLayout();
        }

        public static ICollectionView Refresh(this DataGrid @this)
        {
            // GetDefaultView returns the view WPF keeps for this source, so Refresh re-applies its
            // filter and sort to the grid's rows.
            ICollectionView collectionView = CollectionViewSource.GetDefaultView(@this.ItemsSource);
            collectionView.Refresh();
            return collectionView;
        }

        // 一覧、選択行を画面表示位置に復帰
        public static void ShowSelectedRow(this DataGrid @this)
        {
            @this.ScrollIntoView(@this.SelectedItem);
        }

    }
}
