/*
 * Declares a COM interop interface for a device object, covering version query, connection, LEDs,
 * GPIO and I2C transfers. Calls are bound by vtable slot position, so members must stay in their
 * declared order. Most methods return an int and hand results back through ref parameters.
 */
namespace selvotia
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    [ComImport, Guid("FB148092-D314-4133-909D-842CDA2362D9")]
    public interface _HIDmicro
    {
        /// <summary>
        /// The runtime treats a SpecialName method named _VtblGapN_M as M reserved vtable slots.
        /// Deleting or moving any gap would shift every later method onto the wrong native slot.
        /// </summary>
        [SpecialName]
        void _VtblGap1_2();
        /// <summary>
        /// The version string is marshaled as a BSTR in both directions. The optional numeric parts
        /// default to zero when a caller omits them.
        /// </summary>
        [DispId(0x6003100A)]
        void selvotia_getDLLVersion([MarshalAs(UnmanagedType.BStr), In, Out] ref string DLLversion, [Optional, DefaultParameterValue((byte) 0), In, Out] ref byte major, [Optional, DefaultParameterValue((byte) 0), In, Out] ref byte minor, [Optional, In, Out, DefaultParameterValue(0)] ref int year, [Optional, In, Out, DefaultParameterValue((byte) 0)] ref byte month, [Optional, In, Out, DefaultParameterValue((byte) 0)] ref byte day);
        [SpecialName]
        void _VtblGap2_19();
        [DispId(0x6003101E)]
        int selvotia_connect([In, Out, Optional, DefaultParameterValue(0)] ref int index);
        [SpecialName]
        void _VtblGap3_1();
        [DispId(0x60031024)]
        bool selvotia_isConnected([Optional, In, Out, DefaultParameterValue(0)] ref int index);
        [DispId(0x60031025)]
        int selvotia_close();
        [SpecialName]
        void _VtblGap4_6();
        [DispId(0x60031037)]
        int selvotia_getLED([In, Out] ref byte LEDgreen, [In, Out] ref byte LEDred);
        [DispId(0x60031038)]
        int selvotia_setLED([In] byte LEDgreen, [In] byte LEDred);
        [DispId(0x60031039)]
        int selvotia_getGPIOconfig([In, Out] ref byte p1, [In, Out] ref byte p2, [In, Out] ref byte weakpud);
        [DispId(0x6003103A)]
        int selvotia_setGPIOconfig([In] byte p1, [In] byte p2, [In] byte weakpud);
        [DispId(0x6003103B)]
        int selvotia_getGPIOvalue([In] byte weakpu, [In, Out] ref byte p1, [In, Out] ref byte p2);
        [DispId(0x6003103C)]
        int selvotia_setGPIOvalue([In] byte p1, [In] byte p2);
        [DispId(0x6003103D)]
        int selvotia_getI2Cconfig([In, Out] ref byte readStartType, [In, Out] ref byte pseudoRandomRead, [In, Out] ref byte exthold);
        [DispId(0x6003103E)]
        int selvotia_setI2Cconfig([In] byte readStartType, [In] byte pseudoRandomRead, [In] byte exthold);
        [DispId(0x6003103F)]
        int selvotia_getI2Cfrequency([In, Out] ref double frequency);
        [DispId(0x60031041)]
        int selvotia_setI2Cfrequency([In] double frequency);
        [DispId(0x60031043)]
        int selvotia_readI2C([In] byte deviceAddress, [In] byte numDataBytes, [In] byte numRegBytes, [In, Out] ref Array data, [In, Out] ref Array reg, [In] bool ignoreNACK = false);
        [DispId(0x60031044)]
        int selvotia_writeI2C([In] byte deviceAddress, [In] byte numDataBytes, [In] byte numRegBytes, [In, Out] ref Array data, [In, Out] ref Array reg, [In] bool ignoreNACK = false);
    }
}
