using System.Runtime.Serialization;

namespace FensaRex.DataContext.Models
{
    /// <summary>
    /// Electronic document that also carries its study code.
    /// </summary>
    public class StudyElectronicDocument : ElectronicDocument
    {
        [DataMember(Name = "StudyCode")]
        public string StudyCode { get; set; }
    }
}
