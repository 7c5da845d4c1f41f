/*
 * Platform environment contract: user details, application settings, MIME type by extension, the
 * path separator TakePhotoCommand uses to split saved paths, a unique ID, and a data reset for
 * multi-user login.
 */
using System.Collections.Generic;
using FensaRex.DataContext.Models;

namespace FensaRex.Contracts
{
    public interface IEnvironment
    {
        User UserDetails { get; }
        User GetLoggedInUserDetails();

        IEnumerable<ApplicationSettingModel> ApplicationSettingData { get; }

        string GetMimeTypeExtension(string extension);
        string FileSeparator { get; }
        string GetUniqueId();
        void ResetApplicationDataForMultiUserLogin();
    }
}
