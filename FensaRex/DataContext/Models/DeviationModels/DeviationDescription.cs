/*
 * Holds one deviation description as a SQLite row, filled from a service lookup item by the second
 * constructor or left empty for the database layer to populate. Equality looks only at the
 * description code, category code and name, so records that differ only in ids, detail text or
 * display flags count as equal.
 */
using FensaRex.Services.Contexts;
using SQLite;
using System.Runtime.Serialization;

namespace FensaRex.DataContext.Models.DeviationModels
{
    /// <summary>
    /// Deviation description model to save to sqlite
    /// </summary>
    public class DeviationDescription : ModelBase
    {
        #region Properties

        /// <summary>
        /// SQLite assigns this row key; it has no DataMember and the lookup constructor never sets
        /// it, so translated instances keep Id 0.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [DataMember(Name = "DDII")]
        public int DescriptionIncId { get; set; }

        [DataMember(Name = "DDSI")]
        public short DescriptionSqlId { get; set; }

        [DataMember(Name = "DDC")]
        public string DescriptionCode { get; set; }

        [DataMember(Name = "DCC")]
        public string CategoryCode { get; set; }

        [DataMember(Name = "DDN")]
        public string DescriptionName { get; set; }

        /// <summary>
        /// Backing field for the only property in this class that raises a change notification,
        /// which fires on every assignment, even of an unchanged value.
        /// </summary>
        private string descriptionDetail;
        [DataMember(Name = "DDD")]
        public string DescriptionDetail
        {
            get => descriptionDetail;
            set
            {
                descriptionDetail = value;
                NotifyPropertyChanged(nameof(DescriptionDetail));
            }
        }

        [DataMember(Name = "IsGLP")]
        public bool IsDisplayedInGLP { get; set; }

        [DataMember(Name = "IsGEP")]
        public bool IsDisplayedInGEP { get; set; }


        #endregion

        #region Constructors

        public DeviationDescription() { }

        /// <summary>
        /// Translates DeviationLookupItem from device_deviation service to DeviationDescription.
        /// </summary>
        /// <param name="deviationLookupItem">device_deviation service model of data</param>
        public DeviationDescription(DeviationDescriptionLookupItem deviationLookupItem)
        {
            // The lookup item and its Key are read without checks, so both must be non-null or a
            // NullReferenceException is thrown.
            DescriptionCode = deviationLookupItem.Code;
            DescriptionName = deviationLookupItem.Name;
            DescriptionDetail = deviationLookupItem.Description;
            CategoryCode = deviationLookupItem.LinkedItemCode;
            DescriptionSqlId = deviationLookupItem.Key.SqlId;
            DescriptionIncId = deviationLookupItem.Key.IncId;
            IsDisplayedInGLP = deviationLookupItem.IsDisplayedInGLP;
            IsDisplayedInGEP = deviationLookupItem.IsDisplayedInGEP;
        }

        #endregion

        public override bool Equals(object obj)
        {
            // The as cast yields null for null or any other type, which makes the result false;
            // string == compares by value, so two null codes match.
            var deviationDescription = (obj as DeviationDescription);
            
            return (
                deviationDescription != null &&
                deviationDescription.DescriptionCode == DescriptionCode &&
                deviationDescription.CategoryCode == CategoryCode &&
                deviationDescription.DescriptionName == DescriptionName
            );
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
