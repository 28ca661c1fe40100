using System.Windows.Forms;
using System.Xml.XPath;
using Scout.Properties;

namespace Scout
{
    /// <summary>
    /// CXDataTree
    /// </summary>
    public class CXDataTree : TreeView
    {
        /// <summary>
        /// CXDataTree
        /// </summary>
        public CXDataTree()
        {
        }
    }
}
