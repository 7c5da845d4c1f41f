/*
 * Bindable code and name pair with optional display texts, a parent code and a checked flag, used
 * as a selectable lookup entry. Four constructors fill different subsets of these, and any member
 * they skip stays null. Code, name, display texts and the checked flag notify through SetValue
 * only when the value really changes, while ParentCode is a plain property.
 */
namespace FensaRex.DataContext.Models.TimeTrackingModels
{
    public class LookupItem : BindingModelBase
    {
        private string code;
        private string name;
        private string displayCode;
        private string displayName;
        private bool isChecked;

        public LookupItem(string _code, string _name)
        {
            // The constructors write the backing fields directly, so no change notification is
            // raised while the item is built.
            this.code = _code;
            this.name = _name;
        }

        public LookupItem(string _code, string _name, string _displayCode, string _displayName)
        {
            this.code = _code;
            this.name = _name;
            this.displayCode = _displayCode;
            this.displayName = _displayName;
        }

        public LookupItem(string _code, string _name, string _parentCode, string _displayCode, string _displayName)
        {
            this.code = _code;
            this.name = _name;
            this.ParentCode = _parentCode;
            this.displayCode = _displayCode;
            this.displayName = _displayName;
        }

        public LookupItem(string _code, string _name, string _parentCode)
        {
            this.code = _code;
            this.name = _name;
            this.ParentCode = _parentCode;
        }

        public string Code
        {
            get
            {
                return this.code;
            }
            set
            {
                this.SetValue(ref this.code, value);
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.SetValue(ref this.name, value);
            }
        }

        public string DisplayCode
        {
            get
            {
                return this.displayCode;
            }
            set
            {
                this.SetValue(ref this.displayCode, value);
            }
        }

        public string DisplayName
        {
            get
            {
                return this.displayName;
            }
            set
            {
                this.SetValue(ref this.displayName, value);
            }
        }

        /// <summary>
        /// Raises no notification, so a binding does not see a change made after construction.
        /// </summary>
        public string ParentCode { get; set; }

        public bool IsChecked
        {
            get
            {
                return this.isChecked;
            }
            set
            {
                // Checking an item that is already checked raises nothing.
                this.SetValue(ref this.isChecked, value);
            }
        }
    }
}
