namespace QUANOTRA
{
    /// LED控制指令参数
    public enum SLD_IOCTRL
    {
        /// 获取显示屏点阵行数，参数为存放结果整数的地址；
        GETDOTROW = 0,

        /// 获取显示屏点阵列数，参数为存放结果整数的地址；
        GETDOTCOL = 1,

        /// LED操作，参数意义见ArmDefine.h文件中（SLD_LIGHT_ON，SLD_LIGHT_OFF等四种）
        LIGHT_OP = 2,

        /// 设置LED显示屏对比度,非线形调整byte:0最高,7F最低,FF最低
        SET_CONTRAST = 3,

        /// 设置为绘图方式，参数为一个DATASETADD型指针，指向要显示内容的地址
        SET_GRAPHMODE = 6,

        /// 获取液晶对比度
        GET_CONTRAST = 7,

        /// 获取液晶对比度范围
        GET_CONTRAST_RANGE = 8,
    }
}
