// Replacement of the outside library Helpers_CS: the descriptor of a third-party update package.
namespace Helpers_CS
{
    public class UnifiedTools_CS
    {
        /// <summary>
        /// The XML file that describes a third-party update package (&lt;PatchProductInfo&gt;), read
        /// with XmlSerializer.
        /// </summary>
        public class PatchProductInfo
        {
            public string PatchName { get; set; }
            public string Version { get; set; }
        }
    }
}
