/*
 * Models a reported deviation that is both a SQLite row and a serialized data contract. Setting
 * DeviationCode can fill Number, and Number drives IsSyncPending. So a server code marks the
 * record synced, and clearing Number marks it pending. Each ModelKey is written through into an
 * IncId/SqlId column pair, and those columns are what the table keeps. The editable text fields
 * raise change notifications for binding.
 */
using System;
using System.Runtime.Serialization;
using FensaRex.Helpers;
using SQLite;

namespace FensaRex.DataContext.Models.DeviationModels
{
    /// <summary>
    /// Only the members marked DataMember are serialized, under short names. The ModelKey
    /// properties are Ignore for SQLite and are stored flattened into Inc and Sql id columns.
    /// </summary>
    [DataContract]
    public class Deviation : ModelBase
    {
        /// <summary>
        /// SQLite assigns this on insert. It has no DataMember, so it is not serialized.
        /// </summary>
        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// The last two characters are parsed into Number. For example, "DEV07" gives 7, which
        /// marks the deviation as synced. A code shorter than 2 characters makes Substring throw,
        /// and a non-numeric tail leaves Number as it was.
        /// </summary>
        [DataMember(Name = "DC")]
        public string DeviationCode
        {
            get { return deviationCode; }
            set
            {
                deviationCode = value;
                if (!string.IsNullOrWhiteSpace(deviationCode))
                {
                    int parsedNumber;
                    // The TryParse result is ignored, and a failed parse leaves 0. For example,
                    // "DEV00" parses to 0, so the check below skips it.
                    int.TryParse(deviationCode.Substring(deviationCode.Length - 2), out parsedNumber);

                    // Only positive values are applied, so a code never clears Number or marks the
                    // record pending.
                    if (parsedNumber > 0)
                        Number = parsedNumber;
                }

                NotifyPropertyChanged(nameof(DeviationCode));
            }
        }
        [DataMember(Name = "DRTC")]
        public string ReferenceTypeCode { get; set; } = string.Empty;
        [DataMember(Name = "DR")]
        public string Reference { get; set; } = string.Empty;
        /// <summary>
        /// A number means the server has accepted the deviation. Setting null marks it as pending
        /// sync again.
        /// </summary>
        public int? Number
        {
            get { return number; }
            set
            {
                number = value;
                if (value.HasValue)
                {
                    IsSyncPending = false;
                }
                else
                {
                    IsSyncPending = true;
                }
            }
        }
        [DataMember(Name = "DCD")]
        public DateTime CreatedDate { get; set; }
        [DataMember(Name = "DCBC")]
        public string ReportedByCode { get; set; }
        [DataMember(Name = "DCC")]
        public string CategoryCode { get; set; } = string.Empty;
        [DataMember(Name = "DDC")]
        public string DescriptionCode
        {
            get { return descriptionCode; }
            set
            {
                descriptionCode = value;
                NotifyPropertyChanged(nameof(DescriptionCode));
            }
        }
        [DataMember(Name = "DDD")]
        public string DescriptionDetails
        {
            get { return descriptionDetails; }
            set
            {
                descriptionDetails = value;
                NotifyPropertyChanged(nameof(DescriptionDetails));
            }
        }
        [DataMember(Name = "DRC")]
        public string ReasonCode { get; set; } = string.Empty;
        [DataMember(Name = "DRD")]
        public string ReasonDetails
        {
            get { return reasonDetails; }
            set
            {
                reasonDetails = value;
                NotifyPropertyChanged(nameof(ReasonDetails));
            }
        }
        [DataMember(Name = "DT")]
        public string Timing { get; set; }
        [DataMember(Name = "DAC")]
        public string ActivityCode { get; set; }
        [Ignore]
        [DataMember(Name = "DAK")]
        public ModelKey ActivityKey
        {
            get { return activityKey; }
            set
            {
                activityKey = value;
                // Nothing copies the columns back into the key. After a load from SQLite the
                // columns hold the values and the key property keeps its default.
                ActivityIncId = activityKey.IncId;
                ActivitySqlId = activityKey.SqlId;
            }
        }
        /// <summary>
        /// Written only by the ActivityKey setter or by SQLite on load. The same holds for the
        /// other IncId/SqlId pairs below.
        /// </summary>
        public int ActivityIncId { get; set; }
        public short ActivitySqlId { get; set; }
        [Ignore]
        [DataMember(Name = "DCK")]
        public ModelKey CategoryKey
        {
            get { return categoryKey; }
            set
            {
                categoryKey = value;
                CategoryIncId = categoryKey.IncId;
                CategorySqlId = categoryKey.SqlId;
            }
        }
        public int CategoryIncId { get; set; }
        public short CategorySqlId { get; set; }
        [Ignore]
        [DataMember(Name = "DDK")]
        public ModelKey DescriptionKey
        {
            get { return descriptionKey; }
            set
            {
                descriptionKey = value;
                DescriptionIncId = descriptionKey.IncId;
                DescriptionSqlId = descriptionKey.SqlId;
            }
        }
        public int DescriptionIncId { get; set; }
        public short DescriptionSqlId { get; set; }
        [Ignore]
        [DataMember(Name = "DRK")]
        public ModelKey ReasonKey
        {
            get { return reasonKey; }
            set
            {
                reasonKey = value;
                ReasonIncId = reasonKey.IncId;
                ReasonSqlId = reasonKey.SqlId;
            }
        }
        public int ReasonIncId { get; set; }
        public short ReasonSqlId { get; set; }
        [Ignore]
        [DataMember(Name = "DRTK")]
        public ModelKey ReferenceTypeKey
        {
            get { return referenceTypeKey; }
            set
            {
                referenceTypeKey = value;
                ReferenceTypeIncId = referenceTypeKey.IncId;
                ReferenceTypeSqlId = referenceTypeKey.SqlId;
            }
        }
        public int ReferenceTypeIncId { get; set; }
        public short ReferenceTypeSqlId { get; set; }
        /// <summary>
        /// Serialized but not stored, so its value is lost after a round trip through SQLite.
        /// </summary>
        [Ignore]
        [DataMember(Name = "DSI")]
        public int SyncId { get; set; }
        [DataMember(Name = "DEM")]
        public bool EmailToAll { get; set; } = true;
        /// <summary>
        /// Starts true, so a new deviation counts as pending until Number gets a value.
        /// </summary>
        [DataMember(Name = "ISP")]
        public bool IsSyncPending { get; set; } = true;
        private string deviationCode;

        /// <summary>
        /// Starts as an empty string rather than null, matching the other code fields.
        /// </summary>
        private string descriptionCode = string.Empty;
        private string descriptionDetails;
        private string reasonDetails;
        private ModelKey activityKey;
        private ModelKey categoryKey;
        private ModelKey descriptionKey;
        private ModelKey reasonKey;
        private ModelKey referenceTypeKey;
        private int? number;
        private bool isChecked;

        /// <summary>
        /// UI selection state only. It is neither stored nor serialized.
        /// </summary>
        [Ignore]
        public bool IsChecked
        {
            get
            {
                return isChecked;
            }
            set
            {
                isChecked = value;
                NotifyPropertyChanged(nameof(IsChecked));
            }
        }

        /// <summary>
        /// Reference members such as the ModelKey fields are shared with the original.
        /// </summary>
        public Deviation ShallowCopy()
        {
            return (Deviation)MemberwiseClone();
        }
    }
}
