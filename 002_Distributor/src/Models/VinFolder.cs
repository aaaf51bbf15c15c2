using System.Collections.Generic;

namespace Distributor.Models
{
    /// <summary>
    /// A VIN's folder on the device, and the level files chosen for it.
    /// </summary>
    public class VinFolder
    {
        public string Name { get; set; }
        public List<LevelFile> LevelFiles { get; set; } = new List<LevelFile>();
    }
}
