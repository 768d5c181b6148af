/*
 * Declares the touch type codes and a struct of touch properties holding sample rates, calibration
 * settings, coordinate ranges and input limits.
 */
namespace QUANOTRA
{
    public enum TouchType : uint
    {
        TOUCHTYPE_NOTOUCH = 0x00,
        TOUCHTYPE_SINGLETOUCH = 0x01,//单触点
        TOUCHTYPE_SYMMETRICTOUCH = 0x02,//双触点
        TOUCHTYPE_MULTITOUCH = 0x03,
    }

    public struct TCH_PROPS
    {
        public uint minSampleRate;
        public uint maxSampleRate;
        public uint minCalCount;
        public uint calHoldSteadyTime;
        public uint calDeltaReset;
        /// <summary>
        /// The coordinate range bounds are signed ints, unlike the uint fields around them, so a
        /// minimum can be negative.
        /// </summary>
        public int xRangeMin;
        public int xRangeMax;
        public int yRangeMin;
        public int yRangeMax;
        /// 触摸类型
        public TouchType touchType;
        public uint dwTouchInputMask;
        public uint maxSimultaneousSamples;
        public uint cbPropertyMax;
    }
}
