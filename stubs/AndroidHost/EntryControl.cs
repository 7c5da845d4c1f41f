// Part of the text-screen host (stand-in for the Android entry renderer's part for effects): an
// entry that has effects gets this as its effect control provider, so Xamarin.Forms attaches them
// and each platform effect configures the stand-in EditText it is given as its Control.
using System.Reflection;
using System.Runtime.CompilerServices;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using View = Android.Views.View;

namespace FensaRex.AndroidHost
{
    internal sealed class EntryControl : IEffectControlProvider
    {
        private static readonly ConditionalWeakTable<Entry, EntryControl> Controls = new ConditionalWeakTable<Entry, EntryControl>();

        // The setter is internal to Xamarin.Forms; the real renderer is allowed to call it.
        private static readonly PropertyInfo ControlProperty = typeof(PlatformEffect<ViewGroup, View>).GetProperty(nameof(PlatformEffect.Control));

        private readonly EditText editText;

        private EntryControl(Entry entry)
        {
            // Laid out across the screen; a password entry starts masked, as the renderer sets it.
            editText = new EditText(Forms.Context) { Right = (int)Device.Info.PixelScreenSize.Width };
            if (entry.IsPassword)
            {
                editText.TransformationMethod = PasswordTransformationMethod.Instance;
            }
        }

        /// <summary>The entry's control with its effects attached; null for an entry without effects.</summary>
        public static EditText Of(Entry entry)
        {
            if (entry.Effects.Count == 0)
            {
                return null;
            }
            if (!Controls.TryGetValue(entry, out var control))
            {
                control = new EntryControl(entry);
                Controls.Add(entry, control);
                ((IElementController)entry).EffectControlProvider = control;
            }
            return control.editText;
        }

        void IEffectControlProvider.RegisterEffect(Effect effect)
        {
            if (effect is PlatformEffect platformEffect)
            {
                ControlProperty.SetValue(platformEffect, editText);
            }
        }
    }
}
