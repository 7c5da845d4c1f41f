/*
 * Rebuilds the stack's children whenever Items or ItemTemplate changes, and again whenever an
 * observable Items collection raises CollectionChanged. Assigning a new Items moves the
 * CollectionChanged subscription from the old collection to the new one, so a replaced collection
 * no longer triggers rebuilds. Every rebuild discards all children and creates one fresh view per
 * item.
 */
using System.Collections;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace FensaRex.Views.Components
{
    /// <summary>
    /// A vertical stack with one child per item, made from ItemTemplate, for short lists inside a
    /// list row where a nested ListView would scroll on its own.
    /// </summary>
    public class StackView : StackLayout
    {
        public static readonly BindableProperty ItemsProperty =
            BindableProperty.Create(nameof(Items), typeof(IEnumerable), typeof(StackView), null, propertyChanged: OnItemsChanged);

        public static readonly BindableProperty ItemTemplateProperty =
            BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(StackView), null, propertyChanged: (bindable, oldValue, newValue) => ((StackView)bindable).CreateChildren());

        public IEnumerable Items
        {
            get { return (IEnumerable)GetValue(ItemsProperty); }
            set { SetValue(ItemsProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        private static void OnItemsChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var stackView = (StackView)bindable;
            if (oldValue is INotifyCollectionChanged oldItems)
            {
                oldItems.CollectionChanged -= stackView.OnCollectionChanged;
            }
            if (newValue is INotifyCollectionChanged newItems)
            {
                newItems.CollectionChanged += stackView.OnCollectionChanged;
            }
            stackView.CreateChildren();
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Collection events arrive on whatever thread changed the collection, so the rebuild
            // is posted to the main thread, where Children may be changed. The rebuild reads Items
            // as it stands at that later time.
            Device.BeginInvokeOnMainThread(CreateChildren);
        }

        private void CreateChildren()
        {
            // Clearing first means a null Items or ItemTemplate leaves the stack empty instead of
            // showing old rows.
            Children.Clear();
            if (Items == null || ItemTemplate == null)
            {
                return;
            }
            foreach (var item in Items)
            {
                var content = ItemTemplate.CreateContent();
                // A ListView-style template yields a ViewCell, and its View is used; any other
                // content must be a View or the cast throws.
                var view = content is ViewCell cell ? cell.View : (View)content;
                view.BindingContext = item;
                Children.Add(view);
            }
        }
    }
}
