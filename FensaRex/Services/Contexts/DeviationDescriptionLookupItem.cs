/*
 * A deviation lookup item extended with two display flags, GLP and GEP.
 */
namespace FensaRex.Services.Contexts
{
    public class DeviationDescriptionLookupItem : DeviationLookupItem
    {
        public bool IsDisplayedInGLP { get; set; }
        public bool IsDisplayedInGEP { get; set; }
    }
}
