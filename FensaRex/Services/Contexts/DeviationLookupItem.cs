/*
 * A code-and-name lookup entry with a description and contract name, a link to another item by its
 * code and contract name, and a model key.
 */
using FensaRex.Helpers;

namespace FensaRex.Services.Contexts
{
    public class DeviationLookupItem
    {
        public string Code { get; set; }

        public string Name { get; set; }
        public string Description { get; set; }

        public string LinkedItemCode { get; set; }

        public string ContractName { get; set; }

        

        public string LinkedItemContractName { get; set; }

        public ModelKey Key { get; set; }
       
    }
}
