/*
 * Simulates the board in memory: each set call stores its arguments in fields, and the matching
 * get call returns them. An I2C write stores the low byte of each data value under its device
 * address and a register, counting up from the first element of reg. An I2C read returns those
 * bytes for the same address and registers. Every call that returns a status gives 0, except the
 * two I2C calls, which give 1 for an address past 0x7F.
 */
namespace selvotia
{
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// Stand-in for the selvotia HIDmicro board and its DLL's COM class (CLSID
    /// B7989B3E-1466-40EC-A0AF-2DA8BCF7A91C), for machines without COM or the board. It is a small
    /// simulated board that keeps what is written to it, all zero at start. Status 0 is success.
    /// </summary>
    public class HIDmicroClass : HIDmicro
    {
        private const int I2C_NACK_ERROR = 1;
        private const byte I2C_LAST_7BIT_ADDRESS = 0x7F;

        private bool connected;
        private byte ledGreen, ledRed;
        private byte gpioP1Conf, gpioP2Conf, gpioWeakPullUpDisable;
        private byte gpioLowBank, gpioHighBank;
        private byte i2cReadStartType, i2cPseudoRandomRead, i2cExternClockHold;
        private double i2cFreqKhz = 100;
        // One byte per device address and register; registers never written read as zero.
        private readonly Dictionary<(byte, int), int> i2cMemory = new Dictionary<(byte, int), int>();

        public void _VtblGap1_2() { }
        public void _VtblGap2_19() { }
        public void _VtblGap3_1() { }
        public void _VtblGap4_6() { }

        public void selvotia_getDLLVersion(ref string DLLversion, ref byte major, ref byte minor, ref int year, ref byte month, ref byte day)
        {
            DLLversion = "0.1 stand-in board";
        }

        public int selvotia_connect(ref int index)
        {
            connected = true;
            return 0;
        }

        public bool selvotia_isConnected(ref int index)
        {
            return connected;
        }

        public int selvotia_close()
        {
            connected = false;
            return 0;
        }

        public int selvotia_getLED(ref byte LEDgreen, ref byte LEDred)
        {
            LEDgreen = ledGreen;
            LEDred = ledRed;
            return 0;
        }

        public int selvotia_setLED(byte LEDgreen, byte LEDred)
        {
            ledGreen = LEDgreen;
            ledRed = LEDred;
            return 0;
        }

        public int selvotia_getGPIOconfig(ref byte p1, ref byte p2, ref byte weakpud)
        {
            p1 = gpioP1Conf;
            p2 = gpioP2Conf;
            weakpud = gpioWeakPullUpDisable;
            return 0;
        }

        public int selvotia_setGPIOconfig(byte p1, byte p2, byte weakpud)
        {
            gpioP1Conf = p1;
            gpioP2Conf = p2;
            gpioWeakPullUpDisable = weakpud;
            return 0;
        }

        public int selvotia_getGPIOvalue(byte weakpu, ref byte p1, ref byte p2)
        {
            p1 = gpioLowBank;
            p2 = gpioHighBank;
            return 0;
        }

        public int selvotia_setGPIOvalue(byte p1, byte p2)
        {
            gpioLowBank = p1;
            gpioHighBank = p2;
            return 0;
        }

        public int selvotia_getI2Cconfig(ref byte readStartType, ref byte pseudoRandomRead, ref byte exthold)
        {
            readStartType = i2cReadStartType;
            pseudoRandomRead = i2cPseudoRandomRead;
            exthold = i2cExternClockHold;
            return 0;
        }

        public int selvotia_setI2Cconfig(byte readStartType, byte pseudoRandomRead, byte exthold)
        {
            i2cReadStartType = readStartType;
            i2cPseudoRandomRead = pseudoRandomRead;
            i2cExternClockHold = exthold;
            return 0;
        }

        public int selvotia_getI2Cfrequency(ref double frequency)
        {
            frequency = i2cFreqKhz;
            return 0;
        }

        public int selvotia_setI2Cfrequency(double frequency)
        {
            i2cFreqKhz = frequency;
            return 0;
        }

        public int selvotia_readI2C(byte deviceAddress, byte numDataBytes, byte numRegBytes, ref Array data, ref Array reg, bool ignoreNACK = false)
        {
            // No device answers an address beyond the 7-bit range, so the bus is not acknowledged.
            if (deviceAddress > I2C_LAST_7BIT_ADDRESS) return I2C_NACK_ERROR;

            int firstRegister = Convert.ToInt32(reg.GetValue(0));
            for (int i = 0; i < numDataBytes; ++i)
            {
                data.SetValue(i2cMemory.GetValueOrDefault((deviceAddress, firstRegister + i)), i);
            }
            return 0;
        }

        public int selvotia_writeI2C(byte deviceAddress, byte numDataBytes, byte numRegBytes, ref Array data, ref Array reg, bool ignoreNACK = false)
        {
            if (deviceAddress > I2C_LAST_7BIT_ADDRESS) return I2C_NACK_ERROR;

            int firstRegister = Convert.ToInt32(reg.GetValue(0));
            for (int i = 0; i < numDataBytes; ++i)
            {
                i2cMemory[(deviceAddress, firstRegister + i)] = Convert.ToInt32(data.GetValue(i)) & 0xFF;
            }
            return 0;
        }
    }
}
