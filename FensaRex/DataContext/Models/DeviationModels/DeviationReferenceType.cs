/*
 * Holds one deviation reference type as a SQLite row, translated from a service lookup item or
 * left empty for the database layer to fill. Both text properties raise change notifications, and
 * two instances are equal when their code and name match, whatever their ids.
 */
using FensaRex.Services.Contexts;
using SQLite;
using System.Runtime.Serialization;

namespace FensaRex.DataContext.Models.DeviationModels
{
    /// <summary>
    /// Reference type model to save into sqlite
    /// </summary>
    public class DeviationReferenceType : ModelBase
    {
        #region Properties

        /// <summary>
        /// SQLite assigns this key and the lookup constructor leaves it at 0; its DataMember name
        /// is the same one DeviationReason uses for its key.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        [DataMember(Name = "DRId")]
        public int Id { get; set; }

        [DataMember(Name = "DRTII")]
        public int ReferenceTypeIncId { get; set; }

        [DataMember(Name = "DRTSI")]
        public short ReferenceTypeSqlId { get; set; }

        /// <summary>
        /// Each assignment raises NotifyPropertyChanged, even when the value is unchanged; the name
        /// property below behaves the same way.
        /// </summary>
        private string referenceTypeCode;

        [DataMember(Name = "DRTI")]
        public string ReferenceTypeCode
        {
            get => referenceTypeCode;
            set
            {
                referenceTypeCode = value;
                NotifyPropertyChanged(nameof(ReferenceTypeCode));
            }
        }

        private string referenceTypeName;

        [DataMember(Name = "DRTN")]
        public string ReferenceTypeName
        {
            get => referenceTypeName;
            set
            {
                referenceTypeName = value;
                NotifyPropertyChanged(nameof(ReferenceTypeName));
            }
        }

        #endregion

        #region Constructors

        public DeviationReferenceType() { }

        /// <summary>
        /// Translates DeviationLookupItem from device_deviation service to DeviationReferenceType.
        /// </summary>
        /// <param name="deviationLookupItem">device_deviation service model of data</param>
        public DeviationReferenceType(DeviationLookupItem deviationLookupItem)
        {
            // Only code, name and the two key ids are copied; the lookup item's Description is not
            // mapped here. The item and its Key must be non-null.
            ReferenceTypeCode = deviationLookupItem.Code;
            ReferenceTypeName = deviationLookupItem.Name;
            ReferenceTypeSqlId = deviationLookupItem.Key.SqlId;
            ReferenceTypeIncId = deviationLookupItem.Key.IncId;
        }
        #endregion
    
        public override bool Equals(object obj)
        {
            // Null or another type gives null from the cast and so false; for example, two rows
            // with equal code and name but different SqlIds compare equal.
            var deviationReferenceType = (obj as DeviationReferenceType);
            
            return (
                deviationReferenceType != null &&
                deviationReferenceType.ReferenceTypeCode == ReferenceTypeCode &&
                deviationReferenceType.ReferenceTypeName == ReferenceTypeName
            );
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
