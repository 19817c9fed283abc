/*
 * Holds range-checked PLL factor and divider values for the image sensor. Each setter compares its
 * value with the min and max constants in MT9P031_Const and throws ArgumentException when the
 * value falls outside that range. The three-argument constructor therefore fails on the first bad
 * argument, checked in the order m, n, p1. The parameterless constructor runs no checks and leaves
 * all three at zero.
 */
using System;

namespace SeltaRel
{
    class MT9P031_Types
    {
        public class PLL_Parameters
        {
            UInt16 pvtPLL_m_Factor;
            public UInt16 PLL_m_Factor
            {
                get { return pvtPLL_m_Factor; }
                set
                {
                    // The bounds are inclusive: 16 and 256 pass, while 15 throws.
                    if (MT9P031_Const.PLLConfig1.PLL_m_Factor_min > value || MT9P031_Const.PLLConfig1.PLL_m_Factor_max < value)
                        throw new ArgumentException(
                            "Bad value assignment to PLL_m_Factor." + "\n" +
                            "Allowed range is " + MT9P031_Const.PLLConfig1.PLL_m_Factor_min.ToString() + " to " + MT9P031_Const.PLLConfig1.PLL_m_Factor_max.ToString() + "\n" +
                            "Value attempted was: " + value.ToString()
                        );
                    pvtPLL_m_Factor = value;
                }
            }

            UInt16 pvtPLL_n_Divider;
            public UInt16 PLL_n_Divider
            {
                get { return pvtPLL_n_Divider; }
                set
                {
                    // The n limits come from PLLConfig1 because n shares register 17 with m; only
                    // p1 uses PLLConfig2.
                    if (MT9P031_Const.PLLConfig1.PLL_n_Divider_min > value || MT9P031_Const.PLLConfig1.PLL_n_Divider_max < value)
                        throw new ArgumentException(
                            "Bad value assignment to PLL_n_Divider." + "\n" +
                            "Allowed range is " + MT9P031_Const.PLLConfig1.PLL_n_Divider_min.ToString() + " to " + MT9P031_Const.PLLConfig1.PLL_n_Divider_max.ToString() + "\n" +
                            "Value attempted was: " + value.ToString()
                        );
                    pvtPLL_n_Divider = value;
                }
            }

            ushort pvtPLL_p1_Divider;
            public UInt16 PLL_p1_Divider
            {
                get { return pvtPLL_p1_Divider; }
                set
                {
                    // With a minimum of 0, the lower test can never fail for an unsigned value, so
                    // only values above 31 throw.
                    if (MT9P031_Const.PLLConfig2.PLL_p1_Divider_min > value || MT9P031_Const.PLLConfig2.PLL_p1_Divider_max < value)
                        throw new ArgumentException(
                            "Bad value assignment to PLL_p1_Divider." + "\n" +
                            "Allowed range is " + MT9P031_Const.PLLConfig2.PLL_p1_Divider_min.ToString() + " to " + MT9P031_Const.PLLConfig2.PLL_p1_Divider_max.ToString() + ".\n" +
                            "Value attempted was: " + value.ToString()
                        );
                    pvtPLL_p1_Divider = value;
                }
            }

            public PLL_Parameters()
            {

            }

            /// <summary>
            /// The assignments go through the property setters, so each argument gets the same
            /// range check as a direct assignment.
            /// </summary>
            public PLL_Parameters(ushort m_factor, ushort n_divider, ushort p1_divider)
            {
                this.PLL_m_Factor = m_factor;
                this.PLL_n_Divider = n_divider;
                this.PLL_p1_Divider = p1_divider;
            }
        }
    }
}
