using Android.Text.Method;
using Android.Views;
using Android.Widget;
using global::Xamarin.Forms;
using FensaRex.Droid;
using Xamarin.Forms.Platform.Android;
// Both Android.Views and Xamarin.Forms have a View; the listener below means Android's.
using View = Android.Views.View;

// Resolved by the shared code as Effect.Resolve("FensaRex.ShowHidePassEffect").
[assembly: ResolutionGroupName("FensaRex")]
[assembly: ExportEffect(typeof(ShowHidePassEx.Droid.Effects.ShowHidePassEffect), "ShowHidePassEffect")]

namespace ShowHidePassEx.Droid.Effects
{
    //platform effect that adds a show/hide password icon to the entry
    public class ShowHidePassEffect : PlatformEffect
    {

        protected override void OnAttached()
        {
            ConfigureControl();
        }

        protected override void OnDetached()
        {

        }
        private void ConfigureControl()
        {
            //convert the control into control native android EditText
            var editText = (EditText)base.Control;

            // The end drawable is what OnDrawableTouchListener measures to find the tap zone, so
            // it must be set before the listener can work.
            editText.SetCompoundDrawablesRelativeWithIntrinsicBounds(0, 0, Resource.Drawable.xamarin_logo, 0);

            //add listener to capture the click on right (locathion) of our icon
            editText.SetOnTouchListener(new OnDrawableTouchListener());
        }
    }

    //listener that captures the click on right (locathion) of our icon
    public class OnDrawableTouchListener : Java.Lang.Object, View.IOnTouchListener
    {
        /// <summary>
        /// Only a finger lift counts, so one tap toggles once rather than on both down and up.
        /// </summary>
        public bool OnTouch(View v, MotionEvent e)
        {
            if (v is EditText && e.Action == (MotionEventActions.Up))
            {
                EditText editText = (EditText)v;

                // GetX and Width are both in the field's own coordinates, wherever it is laid out.
                // Index 2 is the right drawable, which throws if none is set.
                if (e.GetX() >= (editText.Width - editText.GetCompoundDrawables()[2].Bounds.Width()))
                {
                    // A null transformation means the text is shown, so the tap masks it again and
                    // swaps the icon back.
                    if (editText.TransformationMethod == null)
                    {
                        editText.TransformationMethod = PasswordTransformationMethod.Instance;
                        editText.SetCompoundDrawablesRelativeWithIntrinsicBounds(0, 0, Resource.Drawable.xamarin_logo, 0);
                    }
                    else
                    {
                        editText.TransformationMethod = null;
                        editText.SetCompoundDrawablesRelativeWithIntrinsicBounds(0, 0, Resource.Drawable.Xamarin_icon, 0);

                    }

                    // Consuming the event keeps the tap on the icon from also moving the cursor;
                    // any other touch falls through to normal editing.
                    return true;
                }
            }
            return false;
        }
    }

}
