using System;
using SQLite;

namespace FensaRex.DataContext.Models
{
    /// <summary>
    /// The logged-in user as stored in the local database after an online login.
    /// </summary>
    public class User
    {
        [PrimaryKey]
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string DeviceId { get; set; }
        public string TokenId { get; set; }
        public DateTime TokenExpiryDateOnUTC { get; set; }
        public DateTime LastSyncronizedTime { get; set; }
        public bool IsTempUser { get; set; }
        public string LoggedInZoneCode { get; set; }
    }
}
