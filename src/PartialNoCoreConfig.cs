using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneDex
{
    /// <summary>
    /// 局部无芯设置：虚拟边切下的危险区，以及作虚拟边用的图元 Id。
    /// </summary>
    public class PartialNoCoreConfig
    {
        public bool IsEnabled { get; set; }
        public List<DestructionZone> Zones { get; set; } = new List<DestructionZone>();
        public List<Guid> VirtualEdgeIds { get; set; } = new List<Guid>();

        /// <summary>
        /// The lists are copied; the zones themselves are shared.
        /// </summary>
        public PartialNoCoreConfig Clone() => new PartialNoCoreConfig
        {
            IsEnabled = IsEnabled,
            Zones = Zones?.ToList()!,
            VirtualEdgeIds = VirtualEdgeIds?.ToList()!
        };
    }
}
