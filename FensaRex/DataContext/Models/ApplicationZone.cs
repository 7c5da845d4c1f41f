/*
 * Per-zone record of a zone code with its service and forgot-password URLs.
 */
namespace FensaRex.DataContext.Models
{
    public class ApplicationZone
    {
        public string ApplicationZoneCode { get; set; }
        public string ServiceUrl { get; set; }
        public string ForgotPasswordUrl { get; set; }
    }
}
