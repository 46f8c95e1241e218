/*
 * Plain data holder of four string properties, with no logic here.
 */
namespace InventorKI.AddIn.Core
{
    public class ActivityEntry
    {
        public string Kind { get; set; }
        public string Name { get; set; }
        public string Input { get; set; }
        public string Text { get; set; }
    }
}
