/*
 * Holds one deviation reason as a SQLite row, translated from a service lookup item or left empty
 * for the database layer to populate. Unlike the sibling models it derives from ViewModelBase, and
 * its equality covers code, name and detail text.
 */
using FensaRex.DataContext.ViewModels;
using FensaRex.Services.Contexts;
using SQLite;
using System.Runtime.Serialization;

namespace FensaRex.DataContext.Models.DeviationModels
{
    /// <summary>
    /// Deviation reason model to save to sqlite
    /// </summary>
    public class DeviationReason : ViewModelBase
    {
        #region Properties

        /// <summary>
        /// SQLite assigns this key; unlike the description model it is also serialized under its
        /// own member name, and the lookup constructor never sets it.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        [DataMember(Name = "DRId")]
        public int Id { get; set; }

        [DataMember(Name = "DRII")]
        public int ReasonIncId { get; set; }

        [DataMember(Name = "DRSI")]
        public short ReasonSqlId { get; set; }

        [DataMember(Name = "DRC")]
        public string ReasonCode { get; set; }

        [DataMember(Name = "DRN")]
        public string ReasonName { get; set; }

        /// <summary>
        /// Backing field for the only notifying property here; each assignment, including the one
        /// in the constructor, raises NotifyPropertyChanged.
        /// </summary>
        private string reasonDetail;
        [DataMember(Name = "DRD")]
        public string ReasonDetail
        {
            get => reasonDetail;
            set
            {
                reasonDetail = value;
                NotifyPropertyChanged(nameof(ReasonDetail));
            }
        }

        #endregion

        #region Constructors

        public DeviationReason() { }

        /// <summary>
        /// Translates DeviationLookupItem from device_deviation service to DeviationReason.
        /// </summary>
        /// <param name="deviationLookupItem">device_deviation service model of data</param>
        public DeviationReason(DeviationLookupItem deviationLookupItem)
        {
            // No category code is mapped, unlike descriptions; the lookup item and its Key must be
            // non-null because they are read unchecked.
            ReasonCode = deviationLookupItem.Code;
            ReasonName = deviationLookupItem.Name;
            ReasonDetail = deviationLookupItem.Description;
            ReasonSqlId = deviationLookupItem.Key.SqlId;
            ReasonIncId = deviationLookupItem.Key.IncId;
        }

        #endregion
    
        public override bool Equals(object obj)
        {
            // Ids are ignored, so a fresh translation with Id 0 equals a stored row that has the
            // same code, name and detail.
            var deviationReason = (obj as DeviationReason);
            
            return (
                deviationReason != null &&
                deviationReason.ReasonCode == ReasonCode &&
                deviationReason.ReasonName == ReasonName &&
                deviationReason.ReasonDetail == ReasonDetail
            );
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
