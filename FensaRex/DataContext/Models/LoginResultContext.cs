/*
 * Result types for web calls: a base holding an invalid-token flag, and a login result that adds
 * token, user, zone and settings data and is stored as a SQLite row.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace FensaRex.DataContext.Models
{
    public class BELRAVELWebResultBase
    {
        public bool InvalidTokenId { get; set; }
    }
    public class LoginResultContext : BELRAVELWebResultBase
    {
        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// Ignored by SQLite, so the settings are not kept in the stored login row and come back
        /// null after a reload.
        /// </summary>
        [Ignore]
        public IEnumerable<ApplicationSettingModel> ApplicationSettings { get; set; }
        public string Successmessage { get; set; }
        public Guid Token { get; set; }
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Nullable, so a login can leave GPS support unknown instead of false.
        /// </summary>
        public bool? IsGPSSupported { get; set; }
        public bool IsTempUser { get; set; }
        public int CurrentLocalMobileDbVersion { get; set; }
        public string LoggedInZoneCode { get; set; }
    }
}
