/*
 * Register addresses, bit-field masks and limits for a 2592 x 1944 monochrome image sensor, plus
 * tables for picking a pixel clock and a square capture window. Masks are built by adding
 * single-bit constants bm0 to bm15. Several multi-bit fields pair a mask with a shift constant,
 * such as ShiftPixelClock_bm8to10 with ShiftPixelClock_os8 = 8. The two pixel clock tables run in
 * parallel, and WindowSize builds its list of sixty square sizes once per instance.
 */
namespace SeltaRel
{
    class MT9P031_Const
    {
        /*
         * 2.592MPixel CMOS Monochrome Image Sensor; External Datasheet 1.0
         */

        // General
        const ushort bm0 = 0x0001, bm1 = 0x0002, bm2 = 0x0004, bm3 = 0x0008, bm4 = 0x0010, bm5 = 0x0020, bm6 = 0x0040, bm7 = 0x0080, bm8 = 0x0100, bm9 = 0x0200, bm10 = 0x0400, bm11 = 0x0800, bm12 = 0x1000, bm13 = 0x2000, bm14 = 0x4000, bm15 = 0x8000;

        // Page 46
        public const int ActiveArrayWidth = 2592;
        /// <summary>
        /// 2592 x 1944 gives 5,038,848 active pixels.
        /// </summary>
        public const int ActiveArrayHeight = 1944;

        /// <summary>
        /// Active pixels start at column 16 and row 54, so the last active column is 16 + 2592 - 1
        /// = 2607, and the last active row is 54 + 1944 - 1 = 1997.
        /// </summary>
        public const int ColumnActivePixelStartOffset = 16;

        public const int RowActivePixelStartOffset = 54;

        /// <summary>
        /// Flat array of 24 pairs. The even slot holds the PLL config 1 word: the m factor shifted
        /// left by 8, plus the n divider in the low bits. The odd slot holds the p1 divider for PLL
        /// config 2. Example: (46 &lt;&lt; 8) + 3 = 11779 = 0x2E03, paired with 9. The pairs run
        /// from fastest to slowest clock.
        /// </summary>
        public static ushort[] AptinaPixelClockSettings =  {
			// Clock Speed Factors for PIXCLK_SYS (Mhz): PLL config 1, PLL config 2
		        (46 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 3, 9,      // 27.600
	                (45 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 3, 9,      // 27.000
                	(44 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 3, 9,      // 26.400
                	(43 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 3, 9,      // 25.800
                	(42 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 3, 9,      // 25.200
                	(29 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 1, 13,     // 24.857
             	   	(28 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 1, 13,     // 24.000
                	(27 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 1, 13,     // 23.143
                	(26 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 1, 13,     // 22.286
                	(25 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 1, 13,     // 21.429
                	(24 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 1, 13,     // 20.571
                	(23 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 1, 13,     // 19.714
                	(22 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 1, 13,     // 18.857
               	 	(21 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 1, 13,     // 18.000
                	(20 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 1, 13,     // 17.143
                	(19 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 1, 13,     // 16.286
                	(18 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 1, 13,     // 15.429
                	(17 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 1, 13,     // 14.571
                	(16 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 1, 13,     // 13.714
                	(28 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 1, 25,     // 12.923
                	(27 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 1, 25,     // 12.462
                	(26 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 1, 25,     // 12.000
                	(25 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 1, 25,     // 11.538
                	(24 << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) + 1, 25      // 11.077
        };
        

        /// <summary>
        /// 24 labels in the same order as the pairs above: label k belongs to slots 2k and 2k + 1.
        /// Adding or removing a clock means changing both tables at the same position.
        /// </summary>
        public static string[] AptinaPixelClockTextValues = { 
			// Clock Speed Factors for PIXCLK_SYS (Mhz)
                        "27,600,010", "27,000,011", "26,400,012", "25,800,013", "25,200,014", "24,857,157", "24,000,015", "23,142,873", 
			"22,285,730", "21,428,588", "20,571,445", "19,714,302", "18,857,159", "18,000,017", "17,142,874", "16,285,731",
			"15,428,588", "14,571,444", "13,714,301", "12,923,092", "12,461,554", "12,000,015", "11,538,476", "11,076,938"
        };



	/// <summary>
	/// Only width can be changed after construction; height and description keep their constructor
	/// values.
	/// </summary>
	internal class WindowSizeElement
	{
		int _width, _height;
		string _description;
		 public WindowSizeElement( int width, int height,string description)
		{
			_width=width; _height = height; _description = description;
		}
		public int width { get { return _width; } set { _width = value; } }
		public int height { get { return _height; }  }
		public string description { get { return _description;  } }
	}

	internal class WindowSize
	{
		/// <summary>
		/// Named references into windowSizeArray. Each one is the same object as its array slot, so
		/// a width set through one is seen through the other.
		/// </summary>
		public readonly WindowSizeElement 
			wse_1920x1920_3686400 ,
			wse_1888x1888_3564544 ,
			wse_1856x1856_3444736 ,
			wse_1824x1824_3326976 ,
			wse_1792x1792_3211264 ,
			wse_1760x1760_3097600 ,
			wse_1728x1728_2985984 ,
			wse_1696x1696_2876416 ,
			wse_1664x1664_2768896 ,
			wse_1632x1632_2663424 ,
			wse_1600x1600_2560000 ,
			wse_1568x1568_2458624 ,
			wse_1536x1536_2359296 ,
			wse_1504x1504_2262016 ;

		/// <summary>
		/// Slot i holds the square with side (i + 1) * 32, from 32 x 32 at slot 0 to 1920 x 1920 at
		/// slot 59. Readonly fixes the array reference, not its elements.
		/// </summary>
		public readonly WindowSizeElement [] windowSizeArray;
		/// <summary>
		/// The constructor never sets this, so it is null until a caller assigns it.
		/// </summary>
		public WindowSizeElement currentWindowSize {  get { return pvtCurrentWindowSize; } set { pvtCurrentWindowSize = value; } }

		private WindowSizeElement pvtCurrentWindowSize;
		public WindowSize ()
		{
			windowSizeArray = new WindowSizeElement[60];
			// Counts down, but each pass writes only slot i - 1, so the fill order does not change
			// the result. Example: i = 47 gives 1504 x 1504 with description "1504 x 1504 =
			// 2262016".
			for (int i = 60; i > 0; i--)
				windowSizeArray[i-1] = new WindowSizeElement ( i*32, i*32, string.Format("{0} x {1} = {2}", ( i*32), (  i*32), (i*32)*(i*32)) );
			
			//Lets just use those
			wse_1920x1920_3686400 = windowSizeArray[60-1] ;
			// Each field takes slot n - 1 for side n * 32, so slot 58 has side 59 * 32 = 1888, and
			// 1888 * 1888 = 3564544 matches the field name.
			wse_1888x1888_3564544 = windowSizeArray[59-1] ;
			wse_1856x1856_3444736 = windowSizeArray[58-1] ;
			wse_1824x1824_3326976 = windowSizeArray[57-1] ;
			wse_1792x1792_3211264 = windowSizeArray[56-1] ;
			wse_1760x1760_3097600 = windowSizeArray[55-1] ;
			wse_1728x1728_2985984 = windowSizeArray[54-1] ;
			wse_1696x1696_2876416 = windowSizeArray[53-1] ;
			wse_1664x1664_2768896 = windowSizeArray[52-1] ;
			wse_1632x1632_2663424 = windowSizeArray[51-1] ;
			wse_1600x1600_2560000 = windowSizeArray[50-1] ;
			wse_1568x1568_2458624 = windowSizeArray[49-1] ;
			wse_1536x1536_2359296 = windowSizeArray[48-1] ;
			wse_1504x1504_2262016 = windowSizeArray[47-1] ;

		

		}

	}



        // Register addresses
        public const byte RowStart_reg1 = 1;
        public const byte ColumnStart_reg2 = 2;
        public const byte RowSize_reg3 = 3;
        public const byte ColumnSize_reg4 = 4;
        public const byte OutputControl_reg7 = 7;
        public const byte PixelClockControl_reg10 = 10;
        public const byte Restart_reg11 = 11;
        public const byte PLLControl_reg16 = 16;
        public const byte PLLConfig1_reg17 = 17;
        public const byte PLLConfig2_reg18 = 18;
        public const byte Green1Gain_reg43 = 43;
        public const byte BlueGain_reg44 = 44;
        public const byte RedGain_reg45 = 45;
        public const byte Green2Gain_reg46 = 46;


        // Parameter Sections as bitmask

        // Register 10 //Pixel Clock Control
        public static class PixelClockControl
        {
            // bm0-6
            public const ushort DividePixelClock_bm0to6 = bm0 + bm1 + bm2 + bm3 + bm4 + bm5 + bm6;
            // bm8-10
            public const int ShiftPixelClock_os8 = 8;
            /// <summary>
            /// bm8 + bm9 + bm10 = 0x0700, a 3-bit field holding 0 to 7. A shift of 3 goes in as 3
            /// &lt;&lt; ShiftPixelClock_os8 = 0x0300.
            /// </summary>
            public const ushort ShiftPixelClock_bm8to10 = bm10 + bm9 + bm8;
            // bm15
            public const ushort InvertPixelClock_bm15 = bm15;
        };

        // Register 11 //Restart
        public static class Restart
        {
            /// <summary>
            /// Separate single bits, so they can be combined with OR or with addition without
            /// carrying into each other.
            /// </summary>
            public const ushort Restart_bm0 = bm0,
            PauseRestart_bm1 = bm1,
            Trigger_bm2 = bm2;
        };

        // Register 16 //PLL Control
        public static class PLLControl
        {
            /// <summary>
            /// Reserved_bm is bm6 + bm4 = 0x0050.
            /// </summary>
            public const ushort PowerPLL_bm0 = bm0,
            UsePLL_bm1 = bm1,
            Reserved_bm = bm6 + bm4;
        };

        // Register 17 //PLL Config 1
        // [equal for NTSC and PAL]
        public static class PLLConfig1
        {
            // bm8-15
            public const ushort PLL_m_Factor_min = 16;
            public const ushort PLL_m_Factor_max = 256;
            /// <summary>
            /// Mask 0xFF00, the high byte that the m factor occupies after shifting by
            /// PLL_m_Factor_os8.
            /// </summary>
            public const ushort PLL_m_Factor_bm8to15 = bm8 + bm9 + bm10 + bm11 + bm12 + bm13 + bm14 + bm15;
            public const int PLL_m_Factor_os8 = 8;
            // bm0-5
            public const ushort PLL_n_Divider_min = 0;
            /// <summary>
            /// 63 is the largest value the 6-bit mask 0x003F can hold, so the range and the mask
            /// agree.
            /// </summary>
            public const ushort PLL_n_Divider_max = 63;
            public const ushort PLL_n_Divider_bm0to5 = bm0 + bm1 + bm2 + bm3 + bm4 + bm5;
        };

        // Register 18 //PLL Config 2
        // [equal for NTSC and PAL]
        public static class PLLConfig2
        {
            // bm0-4
            public const ushort PLL_p1_Divider_min = 0;
            /// <summary>
            /// 31 is the largest value the 5-bit mask 0x001F can hold.
            /// </summary>
            public const ushort PLL_p1_Divider_max = 31;
            public const ushort PLL_p1_Divider_bm0to4 = bm0 + bm1 + bm2 + bm3 + bm4;
        };

        // Register 7 //OUTPUT CONTROL
        public static class OutputControl
        {
            /// <summary>
            /// A 3-bit field at bit 10 with mask 0x1C00: 5 &lt;&lt; 10 = 0x1400.
            /// </summary>
            public const int  Output_Slew_Rate_os10 = 10;
            public const ushort Output_Slew_Rate_bm10to12 = bm10 + bm11 + bm12;

            /// <summary>
            /// A 3-bit field at bit 7 with mask 0x0380: 5 &lt;&lt; 7 = 0x0280.
            /// </summary>
            public const int  PIXCLK_Slew_Rate_os7 = 7;
            public const ushort PIXCLK_Slew_Rate_bm7to9 = bm9 + bm8 + bm7;

            public const ushort FIFO_Parallel_Data_bm2 = bm2,
            ChipEnable_bm1 = bm1,
            SynchronizeChanges_bm0 = bm0;
        };

        // Register 45 //RED GAIN
        public static class RedGain
        {
            /// <summary>
            /// The digital gain sits in bits 8 to 14 (mask 0x7F00). Its maximum of 120 fits in
            /// those 7 bits. Reading it means masking and then shifting right by 8: 0x3C08 &amp;
            /// 0x7F00 = 0x3C00, and &gt;&gt; 8 gives 60.
            /// </summary>
            public const ushort Red_DigitalGain_min = 0,
            Red_DigitalGain_max = 120,
            Red_DigitalGain_bm8to14 = bm8 + bm9 + bm10 + bm11 + bm12 + bm13 + bm14; // >>8 

            /// <summary>
            /// A single bit, 0x0040, between the analog gain bits and the digital gain bits.
            /// </summary>
            public const ushort Red_AnalogMultiplier_bm6 = bm6;

            /// <summary>
            /// The analog gain uses the low 6 bits (mask 0x003F). Its minimum of 8 is above zero,
            /// even though the mask could hold 0 to 7.
            /// </summary>
            public const ushort Red_AnalogGain_min = 8,
            Red_AnalogGain_max = 63,
            Red_AnalogGain_bm0to5 = bm0 + bm1 + bm2 + bm3 + bm4 + bm5;
        };

        // Register 43 //GREEN1 GAIN
        public static class Green1Gain
        {
            /// <summary>
            /// Same layout as RedGain: digital gain 0 to 120 in bits 8 to 14, a multiplier bit at
            /// 6, analog gain 8 to 63 in bits 0 to 5.
            /// </summary>
            public const ushort Green1_DigitalGain_min = 0,
            Green1_DigitalGain_max = 120,
            Green1_DigitalGain_bm8to14 = bm8 + bm9 + bm10 + bm11 + bm12 + bm13 + bm14;
            //>>8


            public const ushort Green1_AnalogMultiplier_bm6 = bm6;

            public const ushort Green1_AnalogGain_min = 8,
            Green1_AnalogGain_max = 63,
            Green1_AnalogGain_bm0to5 = bm0 + bm1 + bm2 + bm3 + bm4 + bm5;
        };

        // Register 46 //GREEN2 GAIN
        public static class Green2Gain
        {
            /// <summary>
            /// Same layout and limits as Green1Gain.
            /// </summary>
            public const ushort Green2_DigitalGain_min = 0,
            Green2_DigitalGain_max = 120,
            Green2_DigitalGain_bm8to14 = bm8 + bm9 + bm10 + bm11 + bm12 + bm13 + bm14;
            //>>8

            public const ushort Green2_AnalogMultiplier_bm6 = bm6;

            public const ushort Green2_AnalogGain_min = 8,
            Green2_AnalogGain_max = 63,
            Green2_AnalogGain_bm0to5 = bm0 + bm1 + bm2 + bm3 + bm4 + bm5;
        };

        // Register 44 //BLUE GAIN
        public static class BlueGain
        {
            /// <summary>
            /// Same layout and limits as the other three gain registers.
            /// </summary>
            public const ushort   Blue_DigitalGain_min = 0,
            Blue_DigitalGain_max = 120,
            Blue_DigitalGain_bm8to14 = bm8 + bm9 + bm10 + bm11 + bm12 + bm13 + bm14;
            //>>8

            public const ushort Blue_AnalogMultiplier_bm6 = bm6;

            public const ushort Blue_AnalogGain_min = 8,
            Blue_AnalogGain_max = 63,
            Blue_AnalogGain_bm0to5 = bm0 + bm1 + bm2 + bm3 + bm4 + bm5;
        };

        // Enumerations
        public enum GainColorChannel
        {
            /// <summary>
            /// The enum order is Green1, Green2, Blue, Red. The register addresses run Green1 43,
            /// Blue 44, Red 45, Green2 46, so adding an enum value to 43 does not give the
            /// register.
            /// </summary>
            Green1GainColorChannel = 0,
            Green2GainColorChannel = 1,
            BlueGainColorChannel = 2,
            RedGainColorChannel = 3
        }
    }
}
