/*
 * Bindable base class for models that raise property-change notifications through Xamarin.Forms'
 * OnPropertyChanged. SetValue lets a property setter store a value and notify only on a real
 * change. Dispose does nothing unless overridden.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace FensaRex.DataContext.Models
{
    public class BindingModelBase : BindableObject, IDisposable
    {
        /// <summary>
        /// this method is used in case if  view model contains managed resources.
        /// </summary>
        public virtual void Dispose()
        {
        }

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// The property name is filled in by the compiler from the calling setter, so a setter only
        /// passes the field and the new value.
        /// </summary>
        protected bool SetValue<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            // Uses the type's default equality, so setting "A" over "A" returns false and raises
            // nothing; the return value tells the caller whether anything changed.
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            this.OnPropertyChanged(propertyName);
            return true;
        }
    }
}
