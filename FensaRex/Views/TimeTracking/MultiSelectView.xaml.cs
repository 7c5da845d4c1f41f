/*
 * Shows lookup items for the user to tick several of, filters them with a search box, and hands
 * the ticked ones back through a callback. The bound array is a shallow copy of the caller's
 * array, so ticking an item in the view changes the same objects the caller passed in. Submit then
 * reads the checked state from that array and pops the page.
 */
using FensaRex.DataContext.Models.TimeTrackingModels;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaRex.Views.TimeTracking
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MultiSelectView : CommonToolBarPage, IMultiSelectResult
	{
        LookupItem[] originalItems;
		Action<System.Collections.Generic.IEnumerable<LookupItem>> action;

        public MultiSelectView(LookupItem[] items, Action<System.Collections.Generic.IEnumerable<LookupItem>> selectedAction, string title)
        {
            InitializeComponent();
            AddToolBar(contentGrid, false, false);
            NavigationPage.SetHasBackButton(this, false);
            // Array.Clone copies only the array, so the bound list and originalItems hold the same
            // LookupItem objects, while filtering can replace the bound array freely.
            BindingContext = items.Clone() as LookupItem[];
            action = selectedAction;
            originalItems = items;
            Title = title;
        }

		public string Title { get; set; }

        void OnSLItemTapped(object sender, EventArgs e)
        {
            if (e == null)
                return;
            var data = (BindingContext as LookupItem[]).Clone() as LookupItem[];
            if ((sender as StackLayout).BindingContext != null)
            {
                // Items are matched by Code to find the tapped row in the bound array, which may
                // be the filtered one.
                var tappedIndex = data.ToList().FindIndex(val =>
                {
                    return val.Code.Equals(((sender as StackLayout).BindingContext as LookupItem).Code);
                });
                data[tappedIndex].IsChecked = !data[tappedIndex].IsChecked;
                var originalItem = originalItems.FirstOrDefault(item => item.Code == data[tappedIndex].Code);
                if (originalItem != null)
                    originalItem.IsChecked = data[tappedIndex].IsChecked;
            }
        }

        async void Submit(object sender, EventArgs e)
        {
            // The query is lazy, so IsChecked is read only when the callback enumerates it.
            var checkedItems = originalItems.Where(item => item.IsChecked);
            action(checkedItems);
            await Application.Current.MainPage.Navigation.PopAsync();
        }

        void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Sorting by Name on every keystroke keeps both the filtered and the full list
            // alphabetical.
            if (originalItems != null)
                originalItems = originalItems.OrderBy(x => x.Name).ToArray();
            if (!string.IsNullOrEmpty(txtSearch.Text))
            {
                if (originalItems != null && originalItems.Any())
                {
                    // This is a case-insensitive substring match in the current culture, so typing
                    // "an" keeps both "Plan" and "Scan".
                    BindingContext = originalItems.Where(item => item.Name.IndexOf(txtSearch.Text, StringComparison.CurrentCultureIgnoreCase) >= 0).ToArray();
                }
            }
            else
            {
                // Clearing the search shows every item again, sorted, with their checks kept
                // because the objects are shared.
                BindingContext = originalItems.Clone() as LookupItem[];
            }
        }
    }
}
