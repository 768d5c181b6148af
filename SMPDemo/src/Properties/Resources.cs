/*
 * Gives cached access to this assembly's embedded resource set named
 * "SMPDemo.Properties.Resources", along with a settable culture for lookups. The resource manager
 * is created on the first read and reused afterwards, while the culture value is only stored and
 * returned here.
 */
namespace SMPDemo.Properties
{
    #region 自动生成的代码
    /// <summary>
    /// 表示一个强类型的资源类，用于查找本地化的字符串等。
    /// </summary>
    // 此类是由 StronglyTypedResourceBuilder
    // 类通过类似于 ResGen 或 Visual Studio 的工具自动生成的。
    // 若要添加或移除成员，请编辑 .ResX 文件，然后重新运行 ResGen
    // (以 /str 作为命令选项)，或重新生成 VS 项目。
    internal class Resources {
        
        /// <summary>
        /// Holds the cached manager and stays null until ResourceManager is first read.
        /// </summary>
        private static global::System.Resources.ResourceManager _resMgr;
        
        /// <summary>
        /// Null unless assigned through Culture.
        /// </summary>
        private static global::System.Globalization.CultureInfo _resCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        /// 返回此类使用的缓存的 ResourceManager 实例。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                // A manager is built only when none is cached, so later reads return the same
                // instance.
                if ((object.ReferenceEquals(_resMgr, null))) {
                    // The base name has to match the embedded resource name inside this assembly
                    // for lookups to find entries.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SMPDemo.Properties.Resources", typeof(Resources).Assembly);
                    _resMgr = temp;
                }
                return _resMgr;
            }
        }
        
        /// <summary>
        /// 使用此强类型资源类，为所有资源查找
        /// 重写当前线程的 CurrentUICulture 属性。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return _resCulture;
            }
            set {
                _resCulture = value;
            }
        }
    }
    #endregion
}
