namespace SeltaRel {
    using libusbK;
    using System;
    using System.Runtime.InteropServices;
    using System.Diagnostics;
    using System.Threading;

    internal class MT9P031_Control {
        // MT9P031 Image Sensor I2C address
        private const byte IMAGE_SENSOR_I2C_ADDR = 0x5D;

        // Image Window Width and Height
        MT9P031_Const.WindowSize m_imageWindow;

        uint pvtEXTCLK_frequency;

        private I2C_Control pvtI2C_Control;
        private byte pvtI2C_7bitAddress;

        // Declare the device.
        private UsbK m_usbk;

        private void MT9P031_Control_init() 
        {
            m_imageWindow = new MT9P031_Const.WindowSize();
        } // End MT9P031_Control_init

        /// <summary>
        /// Rounds odd values up by one, e.g. 15 becomes 16.
        /// </summary>
        private void MakeEven(ref int maybeOdd)
        {
            if (0 != maybeOdd % 2) maybeOdd += 1;
        }
        /// <summary>
        /// Rounds even values down by one, e.g. 640 becomes 639.
        /// </summary>
        private void MakeOdd(ref int maybeEven)
        {
            if (maybeEven % 2 == 0) maybeEven -= 1;
        }

        public MT9P031_Const.WindowSizeElement GetWindowSize()
        {
            return m_imageWindow.currentWindowSize;
        } // End GetWindowSize

        /// <summary>
        /// Centres the window on the 2592 x 1944 array, with fixed offsets of 16 and 54 added. E.g.
        /// width 640: (2592-640)/2 + 16 = 992, which is already even.
        /// </summary>
        public bool SetWindowSize(MT9P031_Const.WindowSizeElement windowSizeElement)
        {
            bool status = false;

            // Calculate offsets before and after windowing
            // The calculations assume the window is always in the exact middle of the image
            // as those are the optimum optical conditions.
            int columnStart = (MT9P031_Const.ActiveArrayWidth - windowSizeElement.width) / 2 + MT9P031_Const.ColumnActivePixelStartOffset;
            MakeEven(ref columnStart);
            int rowStart = (MT9P031_Const.ActiveArrayHeight - windowSizeElement.height) / 2 + MT9P031_Const.RowActivePixelStartOffset;
            MakeEven(ref rowStart);

            int columnSize = windowSizeElement.width;
            MakeOdd(ref columnSize);
            int rowSize = windowSizeElement.height;
            MakeOdd(ref rowSize);

            Trace.WriteLine(string.Format("columnSize = {0}, rowSize = {1}, columnStart = {2}, rowStart = {3}.", columnSize, rowSize, columnStart, rowStart));

            // Update sensor
            status = WriteWord16(MT9P031_Const.ColumnSize_reg4, (ushort)columnSize);
            if (status) status = WriteWord16(MT9P031_Const.RowSize_reg3, (ushort)rowSize);
            if (status) status = WriteWord16(MT9P031_Const.ColumnStart_reg2, (ushort)columnStart);
            if (status) status = WriteWord16(MT9P031_Const.RowStart_reg1, (ushort)rowStart);

            if (status) m_imageWindow.currentWindowSize = windowSizeElement;

            return status;
        } // End SetWindowSize

        public uint EXTCLK_frequency {
            get {
return pvtEXTCLK_frequency;
}
            set { pvtEXTCLK_frequency = value;
			}
        }

        /// <summary>
        /// Read-modify-write keeps the upper bits of register 0x0A and replaces only bits 6-0 with
        /// the divider, e.g. 0x0F | (val &amp; 0xFF80).
        /// </summary>
        public bool SetDividePixelClock(ushort DividePixelClock_val)
        {
            // Read to the divider word, zero the divider field, set Pixel Clock to 013
            ushort val = 0;
            bool status = ReadWord16(MT9P031_Const.PixelClockControl_reg10, ref val);
            if (!status) return false;
            val = (ushort)((val & ~MT9P031_Const.PixelClockControl.DividePixelClock_bm0to6) + (DividePixelClock_val & MT9P031_Const.PixelClockControl.DividePixelClock_bm0to6)); // pixel clock divider at bits[6-0]
            status = WriteWord16(MT9P031_Const.PixelClockControl_reg10, val);

            return status;

        } // end SetDividePixelClock
        public bool SetPLLParameters(MT9P031_Types.PLL_Parameters PLL_Parameters){
            // Packs M into the high byte and N into the low byte, e.g. M=16, N=1 gives 0x1001.
            ushort i2cData_pll_config_1 = (ushort)((PLL_Parameters.PLL_m_Factor << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + PLL_Parameters.PLL_n_Divider);
            ushort i2cData_pll_config_2 = PLL_Parameters.PLL_p1_Divider;
            // The writes run in this order: 0x51 to register 0x10, soft standby, both divider
            // writes, a 10 ms wait, leaving standby, 0x51, another 10 ms, then 0x53. The sequence
            // stops at the first failed write.
            bool status = WriteWord16(MT9P031_Const.PLLControl_reg16, 0x51);

            if ( !status ) return false;

            status = EnterSoftStandby();
            if (!status) return false;

            status = WriteWord16(MT9P031_Const.PLLConfig1_reg17, i2cData_pll_config_1);
            if (!status) return false;

            status = WriteWord16(MT9P031_Const.PLLConfig2_reg18, i2cData_pll_config_2);
            if ( !status ) return false;

            Thread.Sleep(10);

            status = ExitSoftStandby();
            if ( !status ) return false;

            status = WriteWord16(MT9P031_Const.PLLControl_reg16, 0x51);
            if (!status) return false;

            Thread.Sleep(10);

            status = WriteWord16(MT9P031_Const.PLLControl_reg16, 0x53);
            if (!status) return false;


            return true;
        } // end SetPLL_Parameters


        public MT9P031_Control(UsbK usbk){
            m_usbk        = usbk;

            I2C_7bitAddress = IMAGE_SENSOR_I2C_ADDR;
            i2C_Control    = new I2C_Control(m_usbk);
            MT9P031_Control_init();
        }
        public I2C_Control i2C_Control { get {
return pvtI2C_Control;
}
            set { pvtI2C_Control = value;
			}
        }
        public byte I2C_7bitAddress { get {
return pvtI2C_7bitAddress;
}
            set { pvtI2C_7bitAddress = value;
			}
        }

        /// <summary>
        /// Sends the register address followed by the data bytes as one I2C write to the sensor
        /// address.
        /// </summary>
        public bool Write(byte registerAddress, ref byte[] writeData){
            byte[] sendBuffer = new byte[ writeData.Length + 1 ];

            // Insert the register address as the first byte value in the array.
            sendBuffer[0] = registerAddress;
		    Array.Copy(writeData, 0, sendBuffer, 1, writeData.Length);

            return i2C_Control.Write(I2C_7bitAddress, sendBuffer, sendBuffer.Length);
        } // end Write
        
        // Reads sensor registers through a vendor control transfer.
		public bool Read(byte firstRegisterAddress, ref byte[] readDataBytes, ref byte readLengthBytes){
			bool Status;

            int lengthXfer = 0;
            WINUSB_SETUP_PACKET setupPacket;
            setupPacket.RequestType = I2C_Control.REQ_DEVICE_TO_HOST | I2C_Control.REQ_VENDOR;
            setupPacket.Request     = I2C_Control.VR_I2C_MT9P031_READb4;
            setupPacket.Value       = firstRegisterAddress ;
            setupPacket.Index       = I2C_7bitAddress ;
            setupPacket.Length      = readLengthBytes;

            int length = readLengthBytes;

            // Pinned, so the driver writes where the array stays.
            GCHandle pinnedData = GCHandle.Alloc(readDataBytes, GCHandleType.Pinned);
            Status = m_usbk.ControlTransfer(
                setupPacket,
                Marshal.UnsafeAddrOfPinnedArrayElement(readDataBytes, 0),
				length,
				out lengthXfer,
                IntPtr.Zero);
            pinnedData.Free();

            if (!Status || readLengthBytes != lengthXfer) {
                return false;
            }  else {
                return true;
            } // end if !Status
		} // end Read


        /*
         * Utility functions from Aptina Mt9p031 User Driver
         */
        public bool ReadWord16(byte regNumber, ref ushort regWord){

            bool Status;
            byte[] regBytes = new byte[2];
            byte numRegBytes = 0x02;
            Status = Read(regNumber, ref regBytes, ref numRegBytes);
            if ( !Status ) return false;
            // Sensor registers are big-endian: the first byte is the high byte.
            regWord = (ushort)((regBytes[0] << 8) + regBytes[1]);
            return Status;
        } // End ReadWord16

        /// <summary>
        /// Sends the high byte first to match ReadWord16.
        /// </summary>
        public bool WriteWord16(byte regNumber, ushort regWord){
            byte upperByte = (byte)(regWord >> 8);
            byte lowerByte = (byte)(regWord & 0xFF);

            byte[] regData = { upperByte, lowerByte };

            bool Status = Write(regNumber, ref regData);
            return Status;
        } // End WriteWord16

        public bool EnterSoftStandby(){
            bool status = WriteWord16(MT9P031_Const.Restart_reg11, 0x0002);   // reset bit[0]
            if (!status) return false;

            status = WriteWord16(MT9P031_Const.Restart_reg11, 0x0003);    // to disable timing and stop generation of VALID or FRAME_VALID
            if (!status) return false;

            status = WriteWord16(MT9P031_Const.OutputControl_reg7, 0x1F82); // intial standby
            if (!status) return false;

            status = WriteWord16(MT9P031_Const.OutputControl_reg7, 0x1F80); // now disabling output of parallel port
            if (!status) return false;

            status = WriteWord16(MT9P031_Const.Restart_reg11, 0x0001); // enabling the sequencer
            if (!status) return false;

            return true;
        } // End EnterSoftStandby

        public bool ExitSoftStandby(){
            bool status = WriteWord16(MT9P031_Const.Restart_reg11, 0x0002);
            if (!status) return false;

            status = WriteWord16(MT9P031_Const.Restart_reg11, 0x0003); // to disable timing and stop generation of VALID or FRAME_VALID
            if (!status) return false;

            status = WriteWord16(MT9P031_Const.OutputControl_reg7, 0x1F80);
            if (!status) return false;

            status = WriteWord16(MT9P031_Const.OutputControl_reg7, 0x1F82);
            if (!status) return false;

            status = WriteWord16(MT9P031_Const.Restart_reg11, 0x0001); // enabling the sequencer
            if (!status) return false;

            return true;
        } // End end ExitSoftStandby

        /// <summary>
        /// Chooses the encoding by range: gains below 4.125, below 8.5, and up to 128. Anything
        /// under 1 goes to the low-range encoder, which clamps it up to 1.
        /// </summary>
        public bool SetColorChannelGain(MT9P031_Const.GainColorChannel gainColorChannel, decimal gain_1to128)
        {
            bool status = false;
            ushort gainRegVal; // This is in sign magnitude hex. The 15th bit is a sign bit always set this 0, unless gain needs to be negative.

            if (gain_1to128 < 4.125M) gainRegVal = MakeLowRangeGainWord(gain_1to128);
            else if (gain_1to128 < 8.5M) gainRegVal = MakeMidRangeGainWord(gain_1to128);
            else if (gain_1to128 <= 128   ) gainRegVal = MakeHighRangeGainWord(gain_1to128);
            else return false;
            
            switch(gainColorChannel) {
				case MT9P031_Const.GainColorChannel.BlueGainColorChannel:
					status = WriteWord16(MT9P031_Const.BlueGain_reg44, gainRegVal);
					break;
				case MT9P031_Const.GainColorChannel.RedGainColorChannel:
					status = WriteWord16(MT9P031_Const.RedGain_reg45, gainRegVal);
					break;
				case MT9P031_Const.GainColorChannel.Green1GainColorChannel:
					status = WriteWord16(MT9P031_Const.Green1Gain_reg43, gainRegVal);
					break;
				case MT9P031_Const.GainColorChannel.Green2GainColorChannel:
					status = WriteWord16(MT9P031_Const.Green2Gain_reg46, gainRegVal);
					break;
                default:
                    status = false;break;
            }
            return status;
        } // End SetColorChannelGain

        private ushort MakeLowRangeGainWord(decimal gain){
            // Input: gain of 1 - 4
            // Analog gain is 1/8 with a 2/8 resolution, i.e. 01/8, 02/8...,04/2
            // The bit field value is from 001, .., 100
            if (gain < 1)  gain = 1;
            if (gain > 4) gain = 4;
            // Encodes in eighths, e.g. gain 2.5 gives 20 (0x14).
            ushort gainWord = ((ushort)Math.Round(gain * 8));
            return gainWord;
        } // end MakeLowRangeGainWord

        private ushort MakeMidRangeGainWord(decimal gain){
            // Input: gain of 4.25 - 8
            if (gain < 4.25M) gain = 4.25M;
            if (gain > 8) gain = 8;
            // Encodes in quarters and sets bit 6, e.g. gain 6 gives 24 | 0x40 = 0x58.
            ushort gainWord = ((ushort)System.Math.Round(gain * 4));

            // Add the mid range value to the gainWord
            gainWord = (ushort)(0x0040 | gainWord);
            return gainWord;
        } // end MakeMidRangeGainWord

        private ushort MakeHighRangeGainWord(decimal gain){
            // Input: gain of 9 - 128
            if (gain < 9) gain = 9;
            if (gain > 128) gain = 128;
            // Rounds gain, subtracts 8 and puts the result in the high byte, then ORs in 0x60,
            // e.g. gain 20 gives 0x0C60.
            ushort gainWord = (ushort)((ushort)(Math.Round(gain) - 8) << 8);

            // Add the high range digital gain to the gainWord
            gainWord = (ushort)(0x0040 | gainWord | 0x0020);

            return gainWord;
        } // end MakeHighRangeGainWord
    }// end class MT9P031_Control
} // end namespace SeltaRel
