using System.Linq;
using Xamarin.Forms;

namespace FensaRex.Views.Behaviors
{
    /// <summary>
    /// Keeps an editor to digits only: a typed text with any other character is turned back to
    /// the previous text.
    /// </summary>
    public class EditorNumericValidationBehavior : Behavior<Editor>
    {
        protected override void OnAttachedTo(Editor editor)
        {
            base.OnAttachedTo(editor);
            editor.TextChanged += Editor_TextChanged;
        }

        protected override void OnDetachingFrom(Editor editor)
        {
            base.OnDetachingFrom(editor);
            editor.TextChanged -= Editor_TextChanged;
        }

        private void Editor_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.NewTextValue) && !e.NewTextValue.All(char.IsDigit))
            {
                ((Editor)sender).Text = e.OldTextValue;
            }
        }
    }
}
