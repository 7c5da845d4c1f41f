/*
 * Holds one deviation category as a SQLite row whose serialized member names are short codes, and
 * of its properties only CategoryName raises change notification. The second constructor fills
 * code, name and both key ids from a DeviationLookupItem, and equality compares code and name
 * only.
 */
using FensaRex.Services.Contexts;
using System.Runtime.Serialization;
using SQLite;

namespace FensaRex.DataContext.Models.DeviationModels
{
    public class DeviationCategory: ModelBase
    {
        [PrimaryKey]
        [AutoIncrement]
        [DataMember(Name = "DCId")]
        public int Id { get; set; }
        [DataMember(Name = "DCII")]
        public int CategoryIncId { get; set; }
        [DataMember(Name = "DCSI")]
        public short CategorySqlId { get; set; }
        [DataMember(Name = "DCCC")]
        public string CategoryCode { get; set; }
        [DataMember(Name = "DCCN")]
        public string CategoryName
        {
            get { return categoryName; }
            set
            {
                categoryName = value;
                NotifyPropertyChanged(nameof(CategoryName));
            }
        }
        private string categoryName;

        public DeviationCategory()
        {
        }

        /// <summary>
        /// The Id stays 0 here, so AutoIncrement assigns it on insert; a null deviationLookupItem
        /// throws NullReferenceException.
        /// </summary>
        public DeviationCategory(DeviationLookupItem deviationLookupItem)
        {
            CategoryCode = deviationLookupItem.Code;
            CategoryName = deviationLookupItem.Name;
            CategorySqlId = deviationLookupItem.Key.SqlId;
            CategoryIncId = deviationLookupItem.Key.IncId;
        }
        public override bool Equals(object obj)
        {
            var category = obj as DeviationCategory;
            if (category == null)
            {
                return false;
            }

            // Id and the key ids play no part, so a stored row and one built from the same lookup
            // item compare equal.
            if (category.CategoryCode == this.CategoryCode && category.CategoryName == this.CategoryName)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
