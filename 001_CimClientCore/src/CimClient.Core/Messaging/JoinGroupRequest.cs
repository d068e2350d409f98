/*
 * Holds a settable list of group names, initialized empty so an unset list reads as empty rather
 * than null.
 */
using System.Collections.Generic;

namespace CimClient.Core.Messaging
{
    public class JoinGroupRequest
    {
        public List<string> GroupNames { get; set; } = new List<string>();
    }
}
