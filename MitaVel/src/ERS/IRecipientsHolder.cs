/*
 * Declares the To and CC recipient collections that a type must expose.
 */
using KSEnum;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MitaVel.ERS
{
    public interface IRecipientsHolder
    {
        IEnumerable<PELVONORRecipient> To { get; set; }
        IEnumerable<PELVONORRecipient> CC { get; set; }
    }
}
