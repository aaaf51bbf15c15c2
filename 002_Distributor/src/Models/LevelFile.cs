/*
 * Data record linking a file's name and path to its parent VinFolder.
 */
namespace Distributor.Models
{
    public class LevelFile
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
          
        public VinFolder Parent { get; set; }
    }
}
