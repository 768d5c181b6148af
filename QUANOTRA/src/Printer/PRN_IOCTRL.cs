/*
 * Names the integer codes of printer head control commands. Every value is set explicitly, so
 * reordering members or inserting new ones leaves the existing codes unchanged.
 */
namespace QUANOTRA.Printer
{
    /// 打印头控制指令参数
    public enum PRN_IOCTRL
    {
        /// 设置选通时间长度，参数值为0~255
        SETSTROBETIMER = 0,

        /// 走纸，参数值无意义
        FEED = 1,

        /// 后退，参数值无意义
        PRN_IOC_REWIND = 2,

        /// 停止打印，参数值无意义
        PRN_IOC_STOP = 3,

        /// 获取打印头每列宽度(FLOAT 类型)
        GETDOTWIDTH = 4,

        /// 获取专区内除已打印文字外的空闲空间(用何种方式在"专区打印"操作部分有叙述)。
        GETSPAREEREA = 5,

        /// 获取专区内未打印的文字长度
        GETUNPRINTLEN = 6,

        /// 获取打印操作当前状态,特别是ERROR状态和NEWACTIVENKNOWN状态
        /// 将在“打印机状态”部分详细说明
        GETSTATUS = 7,

        /// 清除在内部缓存区准备的点阵数据
        CLRAllBUF = 8,

        SETAREACONSTRAST = 9,

        REALPRINTFLAG = 10,

        FEEDSTOP = 11,

        PAPER_STATUS = 12,

        /// <summary>
        /// Explicit value 17 follows 12, so no member uses codes 13 through 16.
        /// </summary>
        PRINTER_CONTINUE = 17,

        PAPER_CHK_SET = 18,

        PAPER_FEED_LEN_SET = 19,
    }
}
