// Stand-in for the Android views the ShowHidePass effect calls (Android.Views, Android.Widget,
// Android.Text.Method, Android.Graphics): they hold the state the effect sets, and a view hands a
// touch to its touch listener. The host's EntryControl gives the effect its EditText.
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Graphics
{
    public class Rect : Java.Lang.Object
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public int Width() => Right - Left;

        public int Height() => Bottom - Top;
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        internal Drawable(int resourceId)
        {
            ResourceId = resourceId;
        }

        internal int ResourceId { get; }

        public Rect Bounds { get; } = new Rect();
    }
}

namespace Android.Views
{
    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
    }

    public class MotionEvent : Java.Lang.Object
    {
        public MotionEventActions Action { get; set; }

        public float X { get; set; }

        /// <summary>X in the touched view's own coordinates.</summary>
        public float GetX() => X;
    }

    public class View : Java.Lang.Object
    {
        private IOnTouchListener touchListener;

        public View(Context context)
        {
        }

        public interface IOnTouchListener
        {
            bool OnTouch(View v, MotionEvent e);
        }

        public int Right { get; set; }

        /// <summary>The host lays each view from its parent's left edge, so its width is its Right.</summary>
        public int Width => Right;

        public void SetOnTouchListener(IOnTouchListener listener)
        {
            touchListener = listener;
        }

        /// <summary>The touch goes to the touch listener; true when it consumed it.</summary>
        public virtual bool DispatchTouchEvent(MotionEvent e) => touchListener != null && touchListener.OnTouch(this, e);
    }

    public class ViewGroup : View
    {
        public ViewGroup(Context context) : base(context)
        {
        }
    }
}

namespace Android.Text.Method
{
    public interface ITransformationMethod
    {
    }

    public class PasswordTransformationMethod : Java.Lang.Object, ITransformationMethod
    {
        public static PasswordTransformationMethod Instance { get; } = new PasswordTransformationMethod();
    }
}

namespace Android.Widget
{
    using Android.Text.Method;
    using Android.Views;

    public class TextView : View
    {
        private readonly List<Drawable> compoundDrawables = new List<Drawable> { null, null, null, null };

        public TextView(Context context) : base(context)
        {
        }

        public ITransformationMethod TransformationMethod { get; set; }

        /// <summary>Drawables by resource id (0 = none): start, top, end, bottom.</summary>
        public void SetCompoundDrawablesRelativeWithIntrinsicBounds(int start, int top, int end, int bottom)
        {
            var ids = new[] { start, top, end, bottom };
            for (int i = 0; i < ids.Length; i++)
            {
                compoundDrawables[i] = ids[i] == 0 ? null : new Drawable(ids[i]);
            }
        }

        /// <summary>Left, top, right, bottom.</summary>
        public Drawable[] GetCompoundDrawables() => compoundDrawables.ToArray();
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }
}
