/*
 * Looks up resources named CusTouchTest.Properties.Resources in this assembly through one shared
 * ResourceManager, and holds a culture that callers may set.
 */
using System.ComponentModel;
using System.Resources;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace CusTouchTest.Properties
{
    /// <summary>
    ///   一个强类型的资源类，用于查找本地化的字符串等。
    /// </summary>
    internal class Resources
    {
        internal Resources()
        {
        }

        private static ResourceManager _resMgr;
        private static CultureInfo _resCulture;

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager
        {
            get
            {
                // Created on the first read and reused by every later read.
                if (_resMgr == null)
                    _resMgr = new ResourceManager("CusTouchTest.Properties.Resources", typeof(Resources).Assembly);
                return _resMgr;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static CultureInfo Culture
        {
            // Stays null until assigned; nothing in this class reads it.
            get { return _resCulture; }
            set { _resCulture = value; }
        }
    }
}
